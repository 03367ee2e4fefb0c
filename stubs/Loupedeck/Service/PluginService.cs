// Stand-in for the Loupedeck service: not the service and no console, only what lets a plug-in run.
// It loads the plug-in assembly in a load context of its own, creates the Plugin subclass, the client
// application and every action class in it, calls Load, turns typed commands into button, encoder and
// touch events, fetches an action's image whenever the action says it changed, and prints it all.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Loupedeck;

namespace LoupedeckService
{
    public sealed class PluginService
    {
        public const string Usage = "Commands: press|release|repeat <parameter>, turn <encoder> <clicks>, touch <key> <type> [deltaX deltaY timeStamp], quit";
        private const string DeviceId = "stand-in";
        private readonly Action<string> print;
        private readonly List<PluginAction> actions = new List<PluginAction>();

        public PluginService(string pluginAssemblyPath, Action<string> print)
        {
            this.print = print;
            var path = Path.GetFullPath(pluginAssemblyPath);
            var types = new AssemblyLoadContext(path).LoadFromAssemblyPath(path).GetTypes()
                .Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();

            Plugin = (Plugin)Activator.CreateInstance(types.Single(t => typeof(Plugin).IsAssignableFrom(t)));
            Plugin.StatusChanged += (status, message) => print("Plugin status " + status + ": " + message);
            foreach (var type in types.Where(t => typeof(ClientApplication).IsAssignableFrom(t)))
                print("Application " + type.Name + ": " + ((ClientApplication)Activator.CreateInstance(type)).GetApplicationStatus());
            foreach (var type in types.Where(t => typeof(PluginAction).IsAssignableFrom(t)))
            {
                var action = (PluginAction)Activator.CreateInstance(type);
                action.ImageChanged += OnImageChanged;
                actions.Add(action);
            }
            Plugin.Load();
        }

        public Plugin Plugin { get; }

        private void OnImageChanged(PluginAction action)
        {
            foreach (var parameter in action.Parameters.DefaultIfEmpty(null))
            {
                var image = action.GetImage(parameter, PluginImageSize.Width90);
                print((parameter ?? action.DisplayName) + ": " + (image == null ? "no image" : "image " + image.Width + "x" + image.Height));
            }
        }

        // Runs one typed command; false once the service is to end.
        public bool Execute(string command)
        {
            var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "quit")
                return false;
            try
            {
                var name = words[1];
                bool handled;
                switch (words[0])
                {
                    case "press":
                    case "release":
                    case "repeat":
                        var type = words[0] == "press" ? DeviceButtonEventType.Press : words[0] == "release" ? DeviceButtonEventType.Release : DeviceButtonEventType.PressRepeat;
                        handled = Find<PluginDynamicCommand>(name, out var parameter).Button(parameter, new DeviceButtonEvent2(DeviceId, name, type));
                        break;
                    case "turn":
                        handled = Find<PluginDynamicAdjustment>(name, out parameter).Turn(parameter, new DeviceEncoderEvent(int.Parse(words[2])));
                        break;
                    case "touch":
                        var numbers = words.Skip(3).Select(long.Parse).Concat(new long[3]).ToArray();
                        handled = Find<PluginAction>(name, out parameter).Touch(parameter,
                            new DeviceTouchEvent(DeviceId, name, (DeviceTouchEventType)Enum.Parse(typeof(DeviceTouchEventType), words[2], true), (int)numbers[0], (int)numbers[1], numbers[2]));
                        break;
                    default:
                        throw new ArgumentException(Usage);
                }
                print(command.Trim() + ": " + (handled ? "handled" : "not handled"));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
            {
                print(ex is InvalidOperationException ? ex.Message : Usage);
            }
            return true;
        }

        // An action with parameters is found by a parameter, one without by its name.
        private T Find<T>(string name, out string parameter) where T : PluginAction
        {
            var candidates = actions.OfType<T>().OrderBy(a => a is PluginDynamicCommand ? 0 : 1);
            var action = candidates.FirstOrDefault(a => a.Parameters.Contains(name))
                ?? candidates.FirstOrDefault(a => a.Parameters.Count == 0 && a.DisplayName == name)
                ?? throw new InvalidOperationException("No action for " + name);
            parameter = action.Parameters.Count > 0 ? name : null;
            return action;
        }
    }
}
