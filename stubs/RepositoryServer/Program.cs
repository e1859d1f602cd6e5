// STAND-IN for the module repository and the domain/platform API, which this project does not
// include. See RepositoryServerApp and the README for its routes and data folder.
using MelnoLia.Stubs.RepositoryServer;

RepositoryServerApp.Create(args).Run();
