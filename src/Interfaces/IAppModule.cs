using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.AMS.Models;
using System.Text.Json;

namespace MelnoLia.AMS.Interfaces
{
    ///<summary>
    ///Preparing core elements for module<br></br>
    ///This interface defines the standard contract for all dependent modules/applications.
    ///It is loaded DYNAMICALLY during the portal's sequential initialization phase.
    ///When a module starts, it can take full control of the environment:
    ///Dynamic DB Creation, Dashboard rendering, and Endpoint registration.
    ///</summary>
    public interface IAppModule
    {
        string Name {get; set;}
        bool Enabled {get; set;}
        string Icon {get; set;}
        /// <summary>
        /// These collections are get-only, so the reference is fixed, but implementations still
        /// expose mutable lists.
        /// </summary>
        List<ModuleEndPoint> EndPoints {get; }
        List<ModuleWidget> Widgets {get; }
        Version Version { get; }
        string Description { get; }
        List<string> Dependencies { get; }

        Task InitializeAsync(ModuleContext context);
        Task DisposeAsync();
        /// <summary>
        /// This is null when the module provides no search.
        /// </summary>
        IModuleSearchProvider? SearchProvider { get; }
        /// <summary>
        /// This is null when the module provides no tests.
        /// </summary>
        IModuleTest? Tests { get; }

        /// <summary>
        /// These default interface members apply unless an implementation overrides them. They can
        /// only be read through the IAppModule type, not through the implementing class.
        /// </summary>
        public bool IsPlatformAdminOnly => false;
        ModuleCategory Category => ModuleCategory.General;
        bool IsCore => false;
    }
}
