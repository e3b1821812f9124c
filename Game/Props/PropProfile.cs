/*
 * Serializable per-avatar settings that match a VRM file name to a prop id, a pad name and binding
 * overrides. FillMissing also repairs each non-null binding.
 */
using System;
using System.Collections.Generic;

namespace App.Game.Props
{
    [Serializable]
    public sealed class PropProfile
    {
        public string vrm = "";

        public string propId = "";

        public string pad = "";

        public List<PropBinding> bindings = new List<PropBinding>();

        public void FillMissing()
        {
            vrm ??= "";
            propId ??= "";
            pad ??= "";
            bindings ??= new List<PropBinding>();
            foreach (var b in bindings) b?.FillMissing();
        }
    }
}
