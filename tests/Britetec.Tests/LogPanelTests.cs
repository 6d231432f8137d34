using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>The side log button and Ctrl+L (MainWindow.ShowLogPanel).</summary>
    public class LogPanelTests
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        static LogPanelTests() => WpfStandIn.Use();

        // Before a datalog vehicle is chosen the button gives the window's warning and shows no
        // panel (the panel's start needs the vehicle).
        [Fact]
        public void TheLogButtonBeforeADatalogVehicleIsChosenWarnsAndShowsNoPanel()
        {
            if (!((object)Application.Current is App))
                Application.Current = (Application)FormatterServices.GetUninitializedObject(typeof(App));
            var window = WpfStandIn.Uninitialized<MainWindow>();
            var panel = WpfStandIn.Uninitialized<LogPanel>();
            typeof(LogPanel).GetField("associatedWindow", Hidden).SetValue(panel, window);
            typeof(MainWindow).GetProperty(nameof(MainWindow.LogPanel)).SetValue(window, panel);

            typeof(MainWindow).GetMethod("ShowLogPanel", Hidden).Invoke(window, new object[] { null, null });

            Assert.Null(typeof(MainWindow).GetField("_currentPanel", Hidden).GetValue(window));
            Assert.Equal(Properties.Resources.SelectEcuHintEcuOperation, ((MessageBoxWindow)(object)Window.LastShown).MessageText.Text);
        }
    }
}
