/*
 * Lists the kinds of update target that UpdateInfoConfig.Tipo holds, each with a fixed integer
 * value.
 */
namespace Valnotra.Updater.Config
{
    public enum UpdateType
    {
        WebApplication = 0,
        WebService = 1,
        Apps = 2
    }
}
