/*
 * Gives read access to the service's current ServiceConfig.
 */
namespace GalveBex.Configuration;

public interface IConfigProvider
{
    ServiceConfig Current { get; }
}
