/*
 * Serializable mapping from an action id to a pad button name and a key name; FillMissing turns
 * nulls into empty strings.
 */
using System;

namespace App.Game.Props
{
    [Serializable]
    public sealed class PropBinding
    {
        public string action = "";

        public string padButton = "";

        public string key = "";

        public void FillMissing()
        {
            action ??= "";
            padButton ??= "";
            key ??= "";
        }
    }
}
