/*
 * Validates the settings fields for the second DNS, FTP, protocol, relays, LAN and PIN, and writes
 * accepted values into _data. It also runs the firmware upload, firmware accept and log download
 * sessions through StatusWindow dialogs. Each text handler follows one pattern. On bad input it
 * paints the box with errorForeground, sets a tooltip, adds the box to _errorControls and calls
 * EnableButtons. On good input it restores the normal look, removes the box from _errorControls,
 * stores the value into _data, then calls CheckForEnableApplyButton and EnableButtons. Selection
 * and checkbox handlers write straight into _data, and the firmware and log handlers open a
 * session, run one StatusWindow per modem action in turn and close the session in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using static System.BitConverter;

namespace MideNex
{
	/// <summary>
	///     Логика взаимодействия для MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		#region DNS2, FTP и таймер опроса 2

		/// <summary>
		/// Checks the text as a dotted IPv4 address in two stages: a shape check by regex, then a
		/// 0..255 range check on each part. Only a value that passes both is written to _data, as
		/// four bytes.
		/// </summary>
		private void tbGPRSDNS2_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;
				var dnsValidation = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");
				if (!dnsValidation.IsMatch(value))
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите правильный DNS!";

					// The Contains guard keeps a box listed once in _errorControls however many
					// bad keystrokes arrive, so a single Remove on valid input clears it.
					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					// EnableButtons runs on the error path too, so the buttons follow the updated
					// error list. CheckForEnableApplyButton is skipped because _data was not
					// changed.
					EnableButtons();
					return;
				}

				var dns = value.Split('.');

				var dns1 = int.Parse(dns[0]);
				var dns2 = int.Parse(dns[1]);
				var dns3 = int.Parse(dns[2]);
				var dns4 = int.Parse(dns[3]);
				if (dns1 < 0 || dns2 < 0 || dns3 < 0 || dns4 < 0 ||
				    dns1 > 255 || dns2 > 255 || dns3 > 255 || dns4 > 255)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите правильный DNS!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				// Every part was checked to lie within 0..255, so each cast to byte keeps its
				// value.
				_data.SetGprsDns2((byte) dns1, (byte) dns2, (byte) dns3, (byte) dns4);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// Accepts up to 10 characters, including an empty string, and passes the text to _data as
		/// typed. An 11-character entry marks the box as an error and leaves the previously stored
		/// login in place.
		/// </summary>
		private void tbGPRSLogin2_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				if (value.Length > 10)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Длина не может быть больше 10 символов!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetGprsLogin2(tb.Text);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// Same length rule as the second login: at most 10 characters, empty allowed, stored as
		/// typed.
		/// </summary>
		private void tbGPRSPassword2_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				if (value.Length > 10)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Длина не может быть больше 10 символов!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetGprsPassword2(tb.Text);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// Allows up to 20 characters; empty text is accepted and stored.
		/// </summary>
		private void tbGPRSEntryPoint2_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				if (value.Length > 20)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Длина не может быть больше 20 символов!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetGprsEntryPoint2(tb.Text);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// Same two-stage address check as the second DNS field, but writes through the SIM2
		/// primary DNS setter.
		/// </summary>
		private void tbGPRSDNS_SIM2_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				var dnsValidation = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");
				if (!dnsValidation.IsMatch(value))
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите правильный DNS!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				var dns = value.Split('.');

				var dns1 = int.Parse(dns[0]);
				var dns2 = int.Parse(dns[1]);
				var dns3 = int.Parse(dns[2]);
				var dns4 = int.Parse(dns[3]);
				if (dns1 < 0 || dns2 < 0 || dns3 < 0 || dns4 < 0 ||
				    dns1 > 255 || dns2 > 255 || dns3 > 255 || dns4 > 255)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите правильный DNS!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetGprsDns_SIM2((byte) dns1, (byte) dns2, (byte) dns3, (byte) dns4);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// Same two-stage address check, storing the secondary DNS for SIM2.
		/// </summary>
		private void tbGPRSDNS2_SIM2_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				var dnsValidation = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");
				if (!dnsValidation.IsMatch(value))
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите правильный DNS!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				var dns = value.Split('.');

				var dns1 = int.Parse(dns[0]);
				var dns2 = int.Parse(dns[1]);
				var dns3 = int.Parse(dns[2]);
				var dns4 = int.Parse(dns[3]);
				if (dns1 < 0 || dns2 < 0 || dns3 < 0 || dns4 < 0 ||
				    dns1 > 255 || dns2 > 255 || dns3 > 255 || dns4 > 255)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите правильный DNS!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetGprsDns2_SIM2((byte) dns1, (byte) dns2, (byte) dns3, (byte) dns4);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// The FTP login is limited to 10 characters, and empty text passes.
		/// </summary>
		private void tbFTPLogin_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				if (value.Length > 10)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Длина не может быть больше 10 символов!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetFtpLogin(tb.Text);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// The FTP password is limited to 10 characters and stored as typed.
		/// </summary>
		private void tbFTPPassword_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				if (value.Length > 10)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Длина не может быть больше 10 символов!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetFtpPassword(tb.Text);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// Only the length of the site text is checked, up to 20 characters; any content within
		/// that length is stored.
		/// </summary>
		private void tbFTPSite_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
			{
				var value = tb.Text;

				if (value.Length > 20)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Длина не может быть больше 20 символов!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetFtpSite(tb.Text);

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// Unlike the string fields, an empty value is an error here, and the text must parse as an
		/// integer in 1..65535. For example "0" or "70000" fail, while "300" is stored as 300.
		/// </summary>
		private void tbPeriodCommandCheck_TextChanged(object sender, TextChangedEventArgs e)
		{
			var tb = sender as TextBox;
			// popup1 is anchored to the sender before the null check, so it follows whichever box
			// raised the event.
			popup1.PlacementTarget = tb;
			if (tb != null)
			{
				var value = tb.Text;

				if (string.IsNullOrEmpty(value))
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите значение!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				if (!int.TryParse(value, out var newValue) || newValue < 1 || newValue > 65535)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите корректное значение! (1..65535)";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				// int.Parse cannot fail here because TryParse already succeeded on the same text.
				_data.SetPeriodCommandCheck(int.Parse(tb.Text));

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		#endregion

		#region Протокол передачи 2

		/// <summary>
		/// Accepts a float from 5 to 35 inclusive, parsed with the current culture, as the comma in
		/// the tooltip suggests. The original text is stored rather than the parsed number.
		/// </summary>
		private void tbAnal_TextChanged(object sender, TextChangedEventArgs e)
		{
			var tb = sender as TextBox;

			popup1.PlacementTarget = tb;

			if (tb == null)
				return;

			var value = tb.Text;

			if (string.IsNullOrEmpty(value))
			{
				tb.Foreground = tb.BorderBrush = errorForeground;
				tb.ToolTip = "Введите значение!";

				if (!_errorControls.Contains(tb))
					_errorControls.Add(tb);

				EnableButtons();
				return;
			}

			if (!float.TryParse(value, out var newValue) || newValue < 5 || newValue > 35)
			{
				tb.Foreground = tb.BorderBrush = errorForeground;
				tb.ToolTip = "Введите корректное значение! (от 5,0 до 35,0)";

				if (!_errorControls.Contains(tb))
					_errorControls.Add(tb);

				EnableButtons();
				return;
			}

			tb.Foreground = normalForeground;
			tb.BorderBrush = normalBorder;
			tb.ToolTip = null;

			_errorControls.Remove(tb);

			// The box's Tag holds its index as text, so one handler serves several boxes and _data
			// learns which one changed.
			var index = int.Parse(tb.Tag.ToString());
			_data.SetAnal(index, tb.Text);

			CheckForEnableApplyButton();
			EnableButtons();
		}

		/// <summary>
		/// Accepts an integer from 1 to 500000 and assigns the text itself to USpeed, so "115200"
		/// is stored as that string.
		/// </summary>
		private void tbSpeedWithModem_TextChanged(object sender, TextChangedEventArgs e)
		{
			var tb = sender as TextBox;

			popup1.PlacementTarget = tb;

			if (tb == null)
				return;

			var value = tb.Text;

			if (string.IsNullOrEmpty(value))
			{
				tb.Foreground = tb.BorderBrush = errorForeground;
				tb.ToolTip = "Введите значение!";

				if (!_errorControls.Contains(tb))
					_errorControls.Add(tb);

				EnableButtons();
				return;
			}

			if (!int.TryParse(value, out var newValue) || newValue < 1 || newValue > 500000)
			{
				tb.Foreground = tb.BorderBrush = errorForeground;
				tb.ToolTip = "Введите корректное значение! (1..500000)";

				if (!_errorControls.Contains(tb))
					_errorControls.Add(tb);

				EnableButtons();
				return;
			}

			tb.Foreground = normalForeground;
			tb.BorderBrush = normalBorder;
			tb.ToolTip = null;

			_errorControls.Remove(tb);

			_data.USpeed = tb.Text;

			CheckForEnableApplyButton();
			EnableButtons();
		}

		#endregion

		#region Релейные выходы и закладки 2

		/// <summary>
		/// Index 0 is ignored and leaves _data untouched. Because SelectedIndex - 1 must exceed 0,
		/// index 1 maps to false and index 2 or higher maps to true.
		/// </summary>
		private void сbReleOut1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cbReleOut1.SelectedIndex > 0)
			{
				_data.SetReleOut1(cbReleOut1.SelectedIndex - 1 > 0);
				CheckForEnableApplyButton();
			}
		}

		/// <summary>
		/// Same mapping for the second relay output: index 0 is ignored, 1 gives false and 2 gives
		/// true.
		/// </summary>
		private void сbReleOut2_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cbReleOut2.SelectedIndex > 0)
			{
				_data.SetReleOut2(cbReleOut2.SelectedIndex - 1 > 0);
				CheckForEnableApplyButton();
			}
		}

		/// <summary>
		/// Stores the raw selected index, so the order of the combo items must match the station
		/// type codes that _data expects. A value of -1, when nothing is selected, is passed
		/// through as well.
		/// </summary>
		private void cbTypeOfStatation_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_data.SetStationType(cbTypeOfStatation.SelectedIndex);
			CheckForEnableApplyButton();
		}

		#endregion

		#region LAN events 2

		/// <summary>
		/// This handler and the two after it store the raw selected index as the action code for
		/// their event, without validation.
		/// </summary>
		private void SendIN1_actions_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_data.SetSendIn1Actions(SendIN1_actions.SelectedIndex);
			CheckForEnableApplyButton();
		}

		private void SendIN2_actions_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_data.SetSendIn2Actions(SendIN2_actions.SelectedIndex);
			CheckForEnableApplyButton();
		}

		private void TimerRD_actions_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_data.SetTimerRdActions(TimerRD_actions.SelectedIndex);
			CheckForEnableApplyButton();
		}

		/// <summary>
		/// The protocol type is likewise stored as the raw index.
		/// </summary>
		private void cbProtocolType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_data.SetProtocolType(cbProtocolType.SelectedIndex);
			CheckForEnableApplyButton();
		}

		/// <summary>
		/// Same empty and 1..65535 rules as the command-check period; the port is stored as an
		/// integer.
		/// </summary>
		private void tbPortConnect_TextChanged(object sender, TextChangedEventArgs e)
		{
			var tb = sender as TextBox;
			popup1.PlacementTarget = tb;
			if (tb != null)
			{
				var value = tb.Text;

				if (string.IsNullOrEmpty(value))
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите значение!";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				if (!int.TryParse(value, out var newValue) || newValue < 1 || newValue > 65535)
				{
					tb.Foreground = tb.BorderBrush = errorForeground;
					tb.ToolTip = "Введите корректное значение! (1..65535)";

					if (!_errorControls.Contains(tb))
						_errorControls.Add(tb);

					EnableButtons();
					return;
				}

				tb.Foreground = normalForeground;
				tb.BorderBrush = normalBorder;
				tb.ToolTip = null;

				_errorControls.Remove(tb);

				_data.SetPortConnect(int.Parse(tb.Text));

				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		#endregion

		#region Conn Type

		/// <summary>
		/// Stores the index, then shows the selected item's text as a tooltip for any entry after
		/// the first. Index 0 or -1 clears the tooltip.
		/// </summary>
		private void cbConnType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_data.SetConnType(cbConnType.SelectedIndex);

			if (cbConnType.SelectedIndex > 0)
				cbConnType.ToolTip = cbConnType.SelectedItem.ToString();
			else
				cbConnType.ToolTip = null;

			CheckForEnableApplyButton();
		}

		/// <summary>
		/// When GetConnTypeInt returns 254, the extra text item is added back after the list
		/// closes. If nothing is then selected, the current type from ModemData is selected again.
		/// cbConnType_DropDown removes the item while the list is open, so it cannot be picked.
		/// </summary>
		private void cbConnType_DropDownClosed(object sender, EventArgs e)
		{
			if (ModemData.GetConnTypeInt() == 254)
			{
				cbConnType.Items.Add("Время работы демоверсии окончено!");
				if (cbConnType.SelectedIndex == -1)
					cbConnType.SelectedItem = ModemData.GetConnType();
			}
		}

		/// <summary>
		/// Removes the extra item when the list opens; with the closed handler, it is present only
		/// while the list is closed.
		/// </summary>
		private void cbConnType_DropDown(object sender, EventArgs e)
		{
			if (ModemData.GetConnTypeInt() == 254)
				cbConnType.Items.Remove("Время работы демоверсии окончено!");
		}

		#endregion

		#region Firmware

		/// <summary>
		/// Writes the checkbox state into _data; the two Modbus filter handlers below follow the
		/// same pattern.
		/// </summary>
		private void cbSwitchToModbus_Checked(object sender, RoutedEventArgs e)
		{
			_data.SetSwitchToModbus(cbSwitchToModbus.IsChecked.Value);
			CheckForEnableApplyButton();
		}

		private void cbFilterModbus_Checked(object sender, RoutedEventArgs e)
		{
			_data.SetFilterMODBUS(cbFilterModbus.IsChecked.Value);
			CheckForEnableApplyButton();
		}

		private void cbFilterModbusLan_Checked(object sender, RoutedEventArgs e)
		{
			_data.SetFilterMODBUS_LAN(cbFilterModbusLan.IsChecked.Value);
			CheckForEnableApplyButton();
		}

		/// <summary>
		/// The upload runs in order: pick a file, open or reuse a session, read the modem's
		/// settings, check version and compatibility, send the file, then close the session in
		/// finally. completeReading and completeFirmware record how far it got, and they decide the
		/// cleanup.
		/// </summary>
		private void _btFirmware_Click(object sender, RoutedEventArgs e)
		{
			var completeReading = false;
			var completeFirmware = false;
			try
			{
				if (_openFileDialog.ShowDialog(this) == true)
				{
					// The path is kept in firmwarePath because the later Firmware StatusWindow
					// receives it.
					firmwarePath = _openFileDialog.FileName;

					if (!File.Exists(firmwarePath))
						return;
				}
				else
					return;

				// In server mode without a server connection, the user may first be offered a
				// voice call through a Connect StatusWindow. The offer repeats until the call
				// succeeds or the user answers No. ConnectToServer is then tried, and the method
				// stops if it is still not connected.
				if (_isServer && !_isConnectedToServer)
				{
					StatusWindow window;
					if (cbDialBSK.IsChecked.Value)
						do
						{
							if (MyMessageBox.Show("Хотите совершить голосовой вызов?",
								                  "Состояние модема...", MessageBoxButton.YesNo,
								                  MessageBoxImage.Question) !=
							    MessageBoxResult.Yes)
								break;

							window = new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true,
							                          ModemActions.Connect);
							window.ShowDialog();
						} while (!window.Successfully);

					ConnectToServer();
					if (!_isConnectedToServer)
						return;
				}

				// Cancels stayConnectionWorker and waits on resetEvent in 50 ms steps. Between
				// steps it pumps the dispatcher at Background priority, so the UI keeps processing
				// messages until the worker signals it has stopped and the session is free for the
				// dialogs below.
				if (_isConnectedToServer)
					if (stayConnectionWorker.IsBusy)
					{
						stayConnectionWorker.CancelAsync();

						while (!resetEvent.WaitOne(50))
							Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
							                                       new Action(delegate { }));
					}

				// Only the first two bytes of the file are read; they form the compatibility code
				// checked once the settings are read.
				var buffer = new byte[2];
				using (var reader = new BinaryReader(new FileStream(firmwarePath, FileMode.Open, FileAccess.Read)))
				{
					reader.Read(buffer, 0, 2);
				}

				// Dials only when no CSD session is open and neither server nor adjuster mode is
				// active. A failed dial ends the method before any modem action.
				if (!_isConnectedToCSD && !_isServer && !_isAdjuster &&
				    !TryDial())
					return;

				Cursor = Cursors.Wait;

				// Server mode reads settings with GetModemSettings through the server port.
				// Otherwise GetModemSettingsWithoutDisconnect is used on the RS-485 port for the
				// adjuster or on the CSD port.
				var statusWindow = _isServer
					                   ? new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true,
					                                      ModemActions.GetModemSettings)
					                   : new StatusWindow(cbModemPhone.Text, _isAdjuster ? cbPorts485.Text : cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
					                                      ModemActions.GetModemSettingsWithoutDisconnect, new AdjusterSettings(_isAdjuster, _isShowAll));
				statusWindow.ShowDialog();
				// Set once the read dialog has closed, whatever its result, so finally will still
				// disconnect a non-server session.
				completeReading = true;

				if (statusWindow.Successfully && statusWindow.Data != null)
				{
					// ModemData keeps the settings as read, and _data becomes a clone that the
					// edit handlers modify. The panel is refreshed here, so it shows the fresh
					// values even if a check below aborts.
					ModemData = new ModemSettings(statusWindow.Data);

					_data = (ModemSettings) ModemData.Clone();

					UpdatePanelElements(true);

					// A VPoInt below 404 aborts with a message. The catch block shows the message
					// and the finally block still runs the cleanup.
					if (_data.VPoInt < 404)
						throw new Exception("Прошивка модема возможно только для версий выше V4.03!");

					// The two bytes are combined low byte first: 0x34 then 0x12 give 0x1234, which
					// is 4660, and this must equal GetCompatCode.
					if ((buffer[1] << 8) + buffer[0] != _data.GetCompatCode())
						throw new Exception(@"Версия прошивки несовместима с модемом!");

					statusWindow = _isServer
						               ? new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true,
						                                  ModemActions.Firmware, firmwarePath)
						               : new StatusWindow(cbModemPhone.Text, _isAdjuster ? cbPorts485.Text : cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
						                                  ModemActions.Firmware, new AdjusterSettings(_isAdjuster, _isShowAll), firmwarePath);
					statusWindow.ShowDialog();

					if (!statusWindow.Successfully)
						throw new Exception("Ошибка в процессе прошивки модема! Попробуйте снова.");

					completeFirmware = true;
				}
				else
				{
					throw new Exception("Параметры модема не получены! Попробуйте снова.");
				}
			}
			catch (Exception ex)
			{
				MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			finally
			{
				Cursor = Cursors.Arrow;
				// Cleanup depends on the outcome. After a completed upload in server mode, the
				// session is dropped via btDisconnect_Click; otherwise in server mode the
				// keep-alive worker is restarted if idle. In the other modes, a Disconnect dialog
				// runs once settings were read, then the CSD flag and the disconnect button are
				// reset.
				if (_isServer && _isConnectedToServer && completeFirmware) btDisconnect_Click(null, null);
				else if (_isServer && _isConnectedToServer && !stayConnectionWorker.IsBusy) stayConnectionWorker.RunWorkerAsync();
				else if (completeReading)
				{
					try
					{
						// This uses the CSD-or-485 form of StatusWindow, since the server cases
						// are handled by the branches above.
						var statusWindow = new StatusWindow(cbModemPhone.Text, _isAdjuster ? cbPorts485.Text : cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
						                                    ModemActions.Disconnect, new AdjusterSettings(_isAdjuster, _isShowAll));
						statusWindow.ShowDialog();

						if (!statusWindow.Successfully)
							throw new Exception("Ошибка в процессе отключения сессии!");

						_isConnectedToCSD = false;
						btDisconnect.IsEnabled = false;
					}
					catch (Exception ex)
					{
						MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
					}
				}
			}
		}

		/// <summary>
		/// Sends the AcceptFirmware action using the same session choice as the upload. On success
		/// it hides the accept button and refreshes the panel; unlike the upload, it runs no
		/// disconnect step afterwards.
		/// </summary>
		private void btAcceptFirmware_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!_isConnectedToCSD && !_isServer && !_isAdjuster &&
				    !TryDial())
					return;

				Cursor = Cursors.Wait;
				var statusWindow = _isServer
					                   ? new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true,
					                                      ModemActions.AcceptFirmware)
					                   : new StatusWindow(cbModemPhone.Text, _isAdjuster ? cbPorts485.Text : cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
					                                      ModemActions.AcceptFirmware, new AdjusterSettings(_isAdjuster, _isShowAll));
				statusWindow.ShowDialog();

				if (statusWindow.Successfully)
				{
					btAcceptFirmware.Visibility = Visibility.Hidden;

					UpdatePanelElements(true);
				}
				else
				{
					throw new Exception("Параметры модема не получены! Попробуйте снова.");
				}
			}
			catch (Exception ex)
			{
				MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			finally
			{
				Cursor = Cursors.Arrow;
			}
		}

		#endregion

		#region PIN code

		/// <summary>
		/// The PIN must be an integer from 0 to 9999. "0042" parses as 42 and is stored as that
		/// number, so leading zeros are not kept.
		/// </summary>
		private void tbPinCode_TextChanged(object sender, TextChangedEventArgs e)
		{
			var tb = sender as TextBox;

			popup1.PlacementTarget = tb;

			if (tb == null)
				return;

			var value = tb.Text;

			if (string.IsNullOrEmpty(value))
			{
				tb.Foreground = tb.BorderBrush = errorForeground;
				tb.ToolTip = "Введите значение!";

				if (!_errorControls.Contains(tb))
					_errorControls.Add(tb);

				EnableButtons();
				return;
			}

			if (!int.TryParse(value, out var newValue) || newValue < 0 || newValue > 9999)
			{
				tb.Foreground = tb.BorderBrush = errorForeground;
				tb.ToolTip = "Введите корректное значение! (0..9999)";

				if (!_errorControls.Contains(tb))
					_errorControls.Add(tb);

				EnableButtons();
				return;
			}

			tb.Foreground = normalForeground;
			tb.BorderBrush = normalBorder;
			tb.ToolTip = null;

			_errorControls.Remove(tb);

			_data.SetPinCode(int.Parse(tb.Text));

			CheckForEnableApplyButton();
			EnableButtons();
		}

		#endregion

		#region Lan events 2

		/// <summary>
		/// Stores the raw index as the LAN type.
		/// </summary>
		private void cbLanType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_data.SetLanType(cbLanType.SelectedIndex);
			CheckForEnableApplyButton();
		}

		#endregion

		#region Logs

		/// <summary>
		/// Reads logs over CSD or the RS-485 adjuster port with a GetLogs StatusWindow, which
		/// receives ModemData.Data. For firmware versions 700..799, the returned bytes are saved to
		/// a zip the user chooses. For other versions, the returned text is shown in LogsForm.
		/// </summary>
		private void btLogs_Click(object sender, RoutedEventArgs e)
		{
			var completeReading = false;
			string logs = null;
			try
			{
				if (!_isConnectedToCSD && !_isAdjuster &&
				    !TryDial())
					return;

				Cursor = Cursors.Wait;

				var statusWindow = new StatusWindow(cbModemPhone.Text, _isAdjuster ? cbPorts485.Text : cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
				                                    ModemActions.GetLogs, ModemData.Data, new AdjusterSettings(_isAdjuster, _isShowAll));
				statusWindow.ShowDialog();
				completeReading = true;

				// The version check reads ModemData, the settings last read from the modem, not
				// the edited _data.
				if (statusWindow.Successfully && statusWindow.Data != null && ModemData.VPoInt is >= 700 and < 800)
				{
					_saveFileDialog.FileName = "log";
					_saveFileDialog.DefaultExt = ".zip";
					_saveFileDialog.Filter = "File log (.zip)|*.zip";

					if (_saveFileDialog.ShowDialog(this) == true)
					{
						// OpenFile creates or overwrites the chosen file, and the raw log bytes
						// are written unchanged.
						var stream = _saveFileDialog.OpenFile();
						stream?.Write(statusWindow.Data, 0, statusWindow.Data.Length);

						stream.Close();
					}

					// The save dialog is shared, so its name, extension and filter are set back to
					// the chronology (.elr) values after the zip save.
					_saveFileDialog.FileName = "Doc";
					_saveFileDialog.DefaultExt = ".elr";
					_saveFileDialog.Filter = "File chronology (.elr)|*.elr";
				}
				else if (!statusWindow.Successfully)
				{
					throw new Exception("Логи с модема не получены! Попробуйте снова.");
				}
				else
				{
					// Text logs are only kept here; they are displayed in finally, after the
					// session is closed.
					logs = statusWindow.Logs;
				}
			}
			catch (Exception ex)
			{
				MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			finally
			{
				Cursor = Cursors.Arrow;

				// The disconnect runs only when the read was reached and _isConnectedToCSD is
				// false; an open CSD session is left as it is.
				if (completeReading && !_isConnectedToCSD)
				{
					try
					{
						var statusWindow = new StatusWindow(cbModemPhone.Text, _isAdjuster ? cbPorts485.Text : cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
						                                    ModemActions.Disconnect, new AdjusterSettings(_isAdjuster, _isShowAll));
						statusWindow.ShowDialog();

						if (!statusWindow.Successfully)
							throw new Exception("Ошибка в процессе отключения сессии!");
					}
					catch (Exception ex)
					{
						MyMessageBox.Show(ex.Message, "Информация об ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
					}
				}

				// The log window opens last, so it appears after any disconnect dialog, and only
				// when text logs were received.
				if (logs != null)
				{
					var LF = new LogsForm
					         {
						         Log = logs
					         };
					LF.ShowDialog();
				}
			}
		}

		#endregion

		/// <summary>
		/// Maps the checkbox to 1 when checked and 0 otherwise, then passes that to SetTCall.
		/// </summary>
		private void cbTimerResponse_Checked(object sender, RoutedEventArgs e)
		{
			_data.SetTCall(cbTimerResponse.IsChecked.Value ? 1 : 0);
			CheckForEnableApplyButton();
		}
	}
}
