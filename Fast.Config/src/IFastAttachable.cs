/*
 * Declares a contract for objects that attach themselves to shared services.
 */
namespace Fast.Config;

public interface IFastAttachable<out THost> where THost : class
{
    THost Attach(FastServices services);
}
