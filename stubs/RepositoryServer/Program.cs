// STAND-IN for the module repository and the domain/platform API, which this project does not
// include. See RepositoryServerApp and the README for its routes and data folder.
namespace MelnoLia.Stubs.RepositoryServer;

public static class Program
{
    public static void Main(string[] args) => RepositoryServerApp.Create(args).Run();
}
