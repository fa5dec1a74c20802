namespace SolneTor.Plugins.Dataverse
{
    /// <summary>
    /// Schema names of environment variables read through EnvironmentVariableHelper.
    /// </summary>
    internal static class EnvironmentVariables
    {
        public const string ForceSyncfusionFailure = "vd_syncfusion_force_failure";
    }
}
