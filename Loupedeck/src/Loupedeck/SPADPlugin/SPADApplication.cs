/*
 * Stub client application with no process or bundle name whose status is always Unknown, matching
 * HasNoApplication in SPADPlugin.
 */
namespace Loupedeck.SPADPlugin
{
    using System;

    public class SPADApplication : ClientApplication
    {
        public SPADApplication()
        {
        }

        protected override String GetProcessName() => "";

        protected override String GetBundleName() => "";

        public override ClientApplicationStatus GetApplicationStatus() => ClientApplicationStatus.Unknown;
    }
}
