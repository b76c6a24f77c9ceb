/*
 * Settings-UI hints attached as tags to config descriptions; unset fields stay null, and the
 * entries here set only Order.
 */
using System;
using BepInEx.Configuration;

namespace DynamicBridges
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdminOnly;
        public bool? ReadOnly;
        public bool? Browsable;
        public bool? IsAdvanced;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
