/*
 * Exercises the Discovery & Settings page: connection methods, remember strategy, discovery,
 * manual and discovered destinations, and the device access list. Each step is checked through the
 * status label, whose text follows "Settings status: <action>: <outcome>". xUnit creates a new
 * instance for each test, so the field initializer shows a fresh form every time. StartDiscovery
 * must run before any step that selects a discovered terminal. Recipient checks where later
 * exchanges actually go by running one and reading which terminal answered it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PayExplorerConnect;
using Xunit;

namespace SaleSystemDemo.Tests
{
    /// <summary>
    /// The settings are process-wide: after each test every method is enabled, the access list is
    /// empty and the destination is the LAN terminal, so the other tests' exchanges reach a terminal.
    /// </summary>
    public sealed class SettingsTests : IDisposable
    {
        /// <summary>
        /// The instance is built once per test, so each test gets its own form and Dispose runs
        /// after it.
        /// </summary>
        private readonly FormDriver _driver = new FormDriver();

        public void Dispose()
        {
            // The form is closed before the settings are restored, so nothing it shows reacts to
            // the reset.
            _driver.Dispose();
            RetailerSettingManager.EnableConnectMethod(new[] { ConnectionMethod.USB, ConnectionMethod.LAN, ConnectionMethod.UART });
            // Removes both serial numbers that the access list test can add.
            RetailerSettingManager.RemoveDeviceAccessList(new List<WhiteDeviceInfo> { new WhiteDeviceInfo("PX0000000001"), new WhiteDeviceInfo("PX0000000002") });
            RetailerSettingManager.Destination(Destinations.Terminal("PX0000000001"));
        }

        private string Status()
        {
            return _driver.LabelStartingWith("Settings status: ");
        }

        private string Recipient(string operation)
        {
            // Run waits until the exchange is final, so the Recipient line is present when the
            // detail is read.
            _driver.Run(operation);
            return FormDriver.Field(_driver.Detail(operation), "Recipient");
        }

        private void StartDiscovery()
        {
            _driver.Click("Start discovery");
            // Discovery fills the grid asynchronously; two rows means both terminals have been
            // found.
            _driver.WaitUntil(() => _driver.Grid("Model").Rows.Count == 2);
        }

        [Fact]
        public void ApplyMethodsEnablesTheCheckedOnesAndRefusesNone()
        {
            // With the check boxes as the form opens them, applying enables USB and LAN.
            _driver.Click("Apply methods");
            Assert.Equal("Enabled: USB, LAN", _driver.LabelStartingWith("Enabled: "));
            Assert.Equal("Settings status: Apply Connection Methods: applied successfully.", Status());

            foreach (CheckBox method in _driver.All(_driver.Form).OfType<CheckBox>())
            {
                // Unchecks every check box on the form, so no method is selected.
                method.Checked = false;
            }

            _driver.Click("Apply methods");
            Assert.Equal("Settings status: Apply Connection Methods: Select at least one method.", Status());
            // The refused apply leaves the enabled list as it was.
            Assert.Equal("Enabled: USB, LAN", _driver.LabelStartingWith("Enabled: "));
        }

        [Fact]
        public void RememberStrategyAppliesEachChoiceAndClearsAfterConfirmation()
        {
            // The first combo box on the form is the strategy list; every entry is applied in
            // turn.
            ComboBox strategies = _driver.Find<ComboBox>(combo => true);
            for (int index = 0; index < strategies.Items.Count; index++)
            {
                strategies.SelectedIndex = index;
                _driver.Click("Apply strategy");
                Assert.Equal("Settings status: Apply Remember Strategy: applied successfully.", Status());
            }

            // The confirmation box runs its own message loop; this timer answers it with OK.
            using (Timer answer = new Timer { Interval = 100 })
            {
                // Each tick looks for an open form other than MainForm, which is the confirmation
                // box, and stops the timer before pressing OK so that it answers only once.
                answer.Tick += delegate
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is MainForm));
                    if (box != null)
                    {
                        answer.Stop();
                        _driver.All(box).OfType<Button>().First(button => button.Text == "OK").PerformClick();
                    }
                };
                answer.Start();
                // Click blocks inside the box's message loop until the timer presses OK.
                _driver.Click("Clear all remembered options");
            }

            Assert.Equal("Settings status: Clear All Remembered Options: applied successfully.", Status());
        }

        [Fact]
        public void DiscoveryListsTerminalsAndTheSelectedTerminalsServices()
        {
            StartDiscovery();
            Assert.Equal("Status: Running", _driver.LabelStartingWith("Status: "));
            Assert.Equal(2, _driver.Grid("Endpoint").Rows.Count);

            // Selecting a terminal loads its services asynchronously; the first of the two belongs
            // to the selected terminal.
            _driver.Select(_driver.Grid("Model"), "PX0000000002");
            _driver.WaitUntil(() => _driver.Grid("Service ID").Rows.Count == 2);
            Assert.Equal("PX0000000002-FIN", _driver.Grid("Service ID").Rows[0].Cells[0].Value);

            _driver.Click("Refresh selected services");
            Assert.Equal("Settings status: Refresh Services: applied successfully.", Status());
            _driver.Click("Stop discovery");
            Assert.Equal("Status: Stopped", _driver.LabelStartingWith("Status: "));
        }

        [Fact]
        public void DiscoveredTerminalOrServiceBecomesTheDestinationOfLaterExchanges()
        {
            StartDiscovery();
            DataGridView terminals = _driver.Grid("Model");
            _driver.Select(terminals, "PX0000000002");
            // The selected discovered terminal becomes a USB COM3 destination, and the next
            // exchange is answered by that terminal.
            _driver.Click("Apply as USB");
            Assert.Equal("Destination: USB COM3", _driver.LabelStartingWith("Destination: "));
            Assert.Equal("PX0000000002", Recipient("Transmission"));

            // With PX0000000002 still selected, the LAN apply is refused and names the missing IP
            // and port.
            _driver.Click("Apply LAN");
            Assert.Equal("Settings status: Apply Discovered LAN: Select a LAN terminal with an IP and port first.", Status());

            _driver.Select(terminals, "PX0000000001");
            _driver.WaitUntil(() => _driver.Grid("Service ID").Rows.Count == 2);
            // Picking one service of the terminal sets a destination that shows both the service
            // and its terminal's SN.
            _driver.Select(_driver.Grid("Service ID"), "PX0000000001-DEV");
            _driver.Click("Apply selected service");
            Assert.Equal("Destination: Service PX0000000001-DEV on SN PX0000000001", _driver.LabelStartingWith("Destination: "));
            Assert.Equal("PX0000000001", Recipient("Transmission"));
        }

        [Fact]
        public void ManualDestinationsRefuseEmptyFieldsAndTheLanPortThatTheSdkRefuses()
        {
            // The title argument scopes each Click to one group, because several groups have a
            // button labelled "Apply".
            _driver.Click("Apply", "Terminal");
            Assert.Equal("Settings status: Apply Terminal Destination: Enter a terminal SN first.", Status());
            _driver.Click("Apply", "Service");
            Assert.Equal("Settings status: Apply Service Destination: Enter a service ID first.", Status());
            // A whitespace-only COM port counts as empty.
            _driver.TextField("USB", "COM").Text = " ";
            _driver.Click("Apply COM", "USB");
            Assert.Equal("Settings status: Apply USB Destination: Enter a USB COM port first.", Status());

            // 70000 is above 65535, the largest TCP port; the SDK refuses it and the destination
            // stays at its default.
            _driver.TextField("LAN", "Port").Text = "70000";
            _driver.Click("Apply", "LAN");
            Assert.Equal("Settings status: Apply LAN Destination: rejected by SDK.", Status());
            Assert.Equal("Destination: SDK Default", _driver.LabelStartingWith("Destination: "));
        }

        [Fact]
        public void ManualDestinationReachesItsTerminalAndAnUnansweredOneFailsTheNextExchange()
        {
            _driver.Click("Apply", "LAN");
            Assert.Equal("Destination: LAN 192.168.1.10:10009", _driver.LabelStartingWith("Destination: "));
            Assert.Equal("Failed", _driver.Run("Payment"));
            Assert.Contains("LAN 192.168.1.10:10009: no such terminal", _driver.Detail("Payment"));

            _driver.TextField("Terminal", "SN").Text = "PX0000000002";
            _driver.Click("Apply", "Terminal");
            Assert.Equal("PX0000000002", Recipient("Print"));

            _driver.TextField("Service", "Service ID").Text = "PX0000000001-FIN";
            _driver.Click("Apply", "Service");
            // A service ID entered alone shows no SN, yet the exchange is still answered by
            // PX0000000001.
            Assert.Equal("Destination: Service PX0000000001-FIN", _driver.LabelStartingWith("Destination: "));
            Assert.Equal("PX0000000001", Recipient("Print"));
        }

        [Fact]
        public void DeviceAccessListAddsRefreshesAndRemovesAndRefusesAnEmptySn()
        {
            DataGridView access = _driver.Grid("Terminal SN");
            // Clicking Add with an empty Manual SN is refused before anything is added.
            _driver.Click("Add", "Current Device Access List");
            Assert.Equal("Settings status: Add Device Access: Enter or select a terminal SN first.", Status());

            _driver.TextField("Current Device Access List", "Manual SN").Text = "PX0000000001";
            _driver.Click("Add", "Current Device Access List");
            // The list is updated asynchronously, so the test waits for the row rather than
            // reading it at once.
            _driver.WaitUntil(() => access.Rows.Count == 1);

            StartDiscovery();
            // A terminal can also be added from the discovery grid.
            _driver.Select(_driver.Grid("Endpoint"), "PX0000000002");
            _driver.Click("Add selected terminal");
            _driver.WaitUntil(() => access.Rows.Count == 2);

            _driver.Select(access, "PX0000000001");
            _driver.Click("Remove selected");
            // Removing PX0000000001 leaves only the terminal added from discovery, and a refresh
            // keeps it.
            _driver.WaitUntil(() => access.Rows.Count == 1);
            _driver.Click("Refresh");
            Assert.Equal("Settings status: Refresh Device Access List: applied successfully.", Status());
            Assert.Equal("PX0000000002", access.Rows[0].Cells[0].Value);
        }
    }
}
