/*
 * Binds the shared diagnostic wrapper helper base to the dock DiagWrapper type, adding no members.
 */
using DockDiag;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

namespace Torritix.TechHub.Plugins
{
    internal class DockDiagWrapperHelper: BaseDiagWrapperHelper<DiagWrapper>
    {
    }
}
