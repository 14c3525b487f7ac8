/*
 * The assembly attribute points the WiX managed bootstrapper host at this factory, which passes
 * the engine and its command to the custom application.
 */
using WixToolset.Mba.Core;

[assembly: BootstrapperApplicationFactory(typeof(PelvaDex.BootstrapperFactory))]

namespace PelvaDex
{
    public sealed class BootstrapperFactory : BaseBootstrapperApplicationFactory
    {
        protected override IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand command)
        {
            return new SeldedexBootstrapperApplication(engine, command);
        }
    }
}
