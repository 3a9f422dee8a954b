// Stand-in for the game's UI: UITabbedPanelBuilder, what AddTabbedPanels hands to the closure that
// declares the tabs.
using System;
using System.Collections.Generic;

namespace UI.Builder
{
    /// <summary>Collects the tabs of a tabbed panel; UIPanelBuilder.AddTabbedPanels builds the selected one.</summary>
    public class UITabbedPanelBuilder
    {
        internal sealed class Tab
        {
            public string Title;
            public string Id;
            public Action<UIPanelBuilder> Closure;
        }

        internal readonly List<Tab> Tabs = new List<Tab>();

        internal UITabbedPanelBuilder()
        {
        }

        /// <summary>Adds a tab shown as <paramref name="title"/>, selected when the state holds
        /// <paramref name="tabId"/>, whose content <paramref name="closure"/> builds.</summary>
        public void AddTab(string title, string tabId, Action<UIPanelBuilder> closure)
        {
            Tabs.Add(new Tab { Title = title, Id = tabId, Closure = closure });
        }
    }
}
