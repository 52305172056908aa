/*
 * Single-method observer contract; implementers react inside Update when notified.
 */
namespace Service.ServiceManager
{
    public interface IServiceManagerObserver
    {
        void Update();
    }
}
