// Stand-in for the game's UI: CarInspector, the window that shows a selected car. The mod patches
// its PopulateEquipmentPanel (a Harmony postfix adds the Build button and the parts UI).
using System.Runtime.CompilerServices;
using Model;
using UI.Builder;
using UI.Common;
using UnityEngine;

namespace UI.CarInspector
{
    /// <summary>
    /// A component on a window's GameObject (it adds the <see cref="Window"/> when there is none).
    /// <see cref="Show"/> inspects a car: it builds the window's panel through
    /// <see cref="PopulateEquipmentPanel"/>. The car is kept in the private <c>_car</c>, which the mod
    /// reads by reflection. Tests reach the panel as <c>GetComponent&lt;Window&gt;().Panel</c>.
    /// </summary>
    public class CarInspector : MonoBehaviour
    {
        private Car _car;
        private UIPanel _panel;

        public void Show(Car car)
        {
            _car = car;
            var window = GetComponent<Window>() ?? gameObject.AddComponent<Window>();
            window.Title = car.DisplayName;
            _panel?.Dispose();
            _panel = UIHelper.Shared.PopulateWindow(window, builder => PopulateEquipmentPanel(builder));
            window.ShowWindow();
        }

        /// <summary>The equipment panel: what the car carries.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateEquipmentPanel(UIPanelBuilder builder)
        {
            builder.AddSection("Equipment");
            builder.AddField("Car", _car.DisplayName);
        }
    }
}
