/*
 * One serializable stance key: an id, a display name that FillMissing falls back to the id, and
 * whether the stance counts as drawn.
 */
using System;
using UnityEngine;
namespace App.Game.Props
{
    /// <summary>構えキーの一つ。</summary>
    [Serializable]
    public sealed class PropStanceKey
    {
        public string id = "";
        public string displayName = "";
        public bool drawn = true;

        public void FillMissing()
        {
            if (id == null) { id = ""; }
            if (displayName == null || displayName.Length == 0) { displayName = id; }
        }
    }
}
