// Stand-in for the game's UI: CarCustomizeWindow, the window where a player customizes a car. The
// mod patches its BuildLetteringTab (a Harmony postfix adds the parts shop below the lettering).
using System.Runtime.CompilerServices;
using KeyValue.Runtime;
using Model;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace UI.CarCustomizeWindow
{
    /// <summary>
    /// A component on a window's GameObject (it adds the <see cref="Window"/> when there is none).
    /// <see cref="Show"/> opens it for a car: it builds the window's panel, whose tabs hold the
    /// lettering tab, built by <see cref="BuildLetteringTab"/>. The car is kept in the private
    /// <c>_car</c> and the panel in the private <c>_panel</c>, both of which the mod reads by reflection.
    /// Tests reach the panel as <c>GetComponent&lt;Window&gt;().Panel</c>.
    /// </summary>
    public class CarCustomizeWindow : MonoBehaviour
    {
        private const string LetteringKey = "lettering.basic";

        private Car _car;
        private UIPanel _panel;
        private Window _window;
        private readonly UIState<string> _selectedTab = new UIState<string>("lettering");

        public void Show(Car car)
        {
            _car = car;
            if (_window == null)
            {
                _window = GetComponent<Window>();
                if (_window == null)
                {
                    _window = gameObject.AddComponent<Window>();
                }
            }
            _window.Title = car.DisplayName;
            _panel?.Dispose();
            _panel = UIHelper.Shared.PopulateWindow(_window, builder =>
            {
                builder.AddTabbedPanels(_selectedTab, tabs =>
                {
                    tabs.AddTab("Lettering", "lettering", tabBuilder => BuildLetteringTab(tabBuilder));
                });
            });
            _window.ShowWindow();
        }

        /// <summary>The lettering tab: the text painted on the car, stored under its lettering key.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildLetteringTab(UIPanelBuilder builder)
        {
            var lettering = _car.KeyValueObject[LetteringKey];
            builder.AddField("Lettering", builder.AddInputField(lettering.IsNull ? "" : lettering.StringValue, text =>
            {
                _car.KeyValueObject[LetteringKey] = string.IsNullOrEmpty(text) ? Value.Null() : Value.String(text);
            }));
        }
    }
}
