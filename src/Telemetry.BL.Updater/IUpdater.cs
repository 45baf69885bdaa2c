/*
 * Contract for updating, restoring, launching and cleaning up after an installed application.
 */
namespace Telemetry.BL.Updater
{
    public interface IUpdater
    {
        bool UpdateAndRun();
        bool CheckNeedToUpdate();
        bool Update();
        bool Restore();
        bool Run();
        void CleanupTempData();
    }
}
