/*
 * Offers seven Loupedeck buttons tagged LPDB_1 to LPDB_7. Presses reach SPAD.neXt through
 * SPADButton, and RunCommand only logs.
 */
namespace Loupedeck.SPADPlugin.Actions
{
    using System;

    using SPAD.Interfaces.Remote;

    public class Buttons : SPADButton
    {
        public Buttons()
        {
            // The loop bounds give i = 1..7, which yields seven parameters, LPDB_1 to LPDB_7.
            for (int i = 1; i < 8; i++)
            {
                string tag = $"LPDB_{i}";
                this.AddParameter(actionParameter: tag, displayName: $"Button {i}", groupName: "Buttons");
            }
        }

        // This method is called when the user executes the command.
        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info("RunCommand "+ actionParameter);
        }
    }
}
