namespace MelnoLia.AMS.Models
{
    /// <summary>
    /// Enumeration for types of endpoints offered by a MelnoLia Host
    /// </summary>
    public enum EndPointType
    {
        /// <summary>
        /// For dev hosts in production this maps to 1 (Management)
        /// </summary>
        Development = -1,
        /// <summary>
        /// Host public endpoints
        /// </summary>
        Public = 0,
        /// <summary>
        /// Host management endpoint(s) 
        /// </summary>
        Management = 1,
        /// <summary>
        /// Host apis endpoints
        /// </summary>
        Api = 2,
        /// <summary>
        /// Hidden hosts and possibly hosts under light maintenance
        /// </summary>
        Hidden = 3
    }

    /// <summary>
    /// Enumeration for deployment modes
    /// </summary>
    public enum DeploymentMode
    {
        /// <summary>
        /// Deployment with restrictions so that a solution uses only one hostname
        /// </summary>
        Single,
        /// <summary>
        /// Deployment where a solution spans serveal domains or hostnames where each 
        /// hostname has a well described task
        /// </summary>
        Multi
    }

    /// <summary>
    /// Enumeration for categorizing the utility and intended usage of a module
    /// </summary>
    public enum ModuleCategory
    {
        /// <summary>
        /// For a module that does not fit a specific category
        /// </summary>
        General,
        /// <summary>
        /// For a module that provides productive activities
        /// </summary>
        Productivity,
        /// <summary>
        /// For a module that provides communication between members, tasks or proccess awareness
        /// </summary>
        Communication,
        /// <summary>
        /// For a module that provides integration with e-commerce
        /// </summary>
        Commerce,
        /// <summary>
        /// For a module that provides enabling a solution to use a host that administers MelnoLia
        /// </summary>
        Hosting,
        /// <summary>
        /// For a module to be used by a developer to enable further extension/optimization
        /// </summary>
        Developer,
        /// <summary>
        /// For a module intended for people who are in the comnunity
        /// </summary>
        Community,
        /// <summary>
        /// For a module that provides administration of MelnoLia resident in management 
        /// section of a MelnoLia system
        /// </summary>
        Administration,
        /// <summary>
        /// For a module that provides MelnoLia platform extensions/enablement
        /// </summary>
        Platform
    }
}
