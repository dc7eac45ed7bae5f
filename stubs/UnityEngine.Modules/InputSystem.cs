// Stand-in for Unity's Input System types the add-on names: InputAction (by name) and
// InputActionRebindingExtensions.RebindingOperation (the interactive rebind of one action).
using System;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        public InputAction(string name = null) { this.name = name; }
        public string name { get; }
        public override string ToString() => name ?? "<Unnamed>";
    }

    public static class InputActionRebindingExtensions
    {
        public sealed class RebindingOperation : IDisposable
        {
            public InputAction action { get; private set; }
            public RebindingOperation WithAction(InputAction action) { this.action = action; return this; }
            public void Dispose() { }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action) => new RebindingOperation().WithAction(action);
    }
}
