using Microsoft.AspNetCore.Routing;

namespace MelnoLia.AMS.Interfaces
{
    /// <summary>
    /// Server-side module interface. Provides REST API endpoints for fetching module data.
    /// Backend projects (.Server.Backend) implement this interface to serve API endpoints.
    /// </summary>
    public interface IServerModule
    {
        /// <summary>
        /// Register API endpoints for this module.
        /// Called during application startup to map minimal API endpoints.
        /// </summary>
        /// <param name="endpoints">The endpoint route builder for registering API routes</param>
        void MapEndpoints(IEndpointRouteBuilder endpoints);
    }
}
