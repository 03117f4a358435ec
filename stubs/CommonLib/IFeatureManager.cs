// Stand-in for the host service's feature interface: the calls the host makes on a feature it loads.
namespace CommonLib
{
    public interface IFeatureManager
    {
        bool Start();
        void Stop();
        void Suspend();
        void Resume();
        void SessionChange();
    }
}
