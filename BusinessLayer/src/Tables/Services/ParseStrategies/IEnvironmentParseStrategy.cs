using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.Services.ParseStrategies {
    /// <summary>
    /// Fills the Environment table from a diff document.
    /// </summary>
    public interface IEnvironmentParseStrategy : IParseStrategy {
    }

    /// <summary>
    /// Fills the ServiceInstall table from a diff document.
    /// </summary>
    public interface IServiceInstallParseStrategy : IParseStrategy {
    }
}
