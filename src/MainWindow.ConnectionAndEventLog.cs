/*
 * Handles the connection and event-log controls of the main window: switching among the CSD, 485
 * and server modes, reading the device's full or compressed event log into a user-chosen file,
 * ending sessions, and checking phone-number input. Every exchange with the device runs through a
 * modal StatusWindow built from the current port, phone and baud-rate fields, with a ModemActions
 * value choosing the job; its Successfully and Data properties carry the result back. The flags
 * _isConnectedToCSD, _isConnectedToServer, _isAdjuster and _isServer are shared by all handlers
 * and decide which window is built and which buttons are enabled. Background workers are cancelled
 * and awaited through resetEvent before an exchange and restarted after it, and
 * ModbusProvider.LockThis is held around connecting and log reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MideNex
{
    public partial class MainWindow : Window
    {
        #region ================================================================= Events handlers ======================================================================
        /// <summary>
        /// Removes the selected whitelist entry and rewrites the stored whitelist so it stays
        /// packed: the remaining items go to slots 0 to Count-1 and every slot after that, up to
        /// slot 5, is blanked. For example, removing the second of four entries stores the three
        /// survivors in slots 0-2 and clears slots 3, 4 and 5.
        /// </summary>
        private void btRemoveWhitelist_Click(object sender, RoutedEventArgs e)
        {
            if (lbWhitelist.SelectedIndex != -1)
            {
                lbWhitelist.Items.RemoveAt(lbWhitelist.SelectedIndex);

                for (int i = 0; i < lbWhitelist.Items.Count; i++)
                    _data.SetWhitelist(lbWhitelist.Items[i].ToString(), i);

                for (int i = lbWhitelist.Items.Count; i < 6; i++)
                    _data.SetWhitelist("", i);
            }
            else
                MyMessageBox.Show("Выберите номер!", "Сообщение", MessageBoxButton.OK);

            // The Apply and other buttons are re-evaluated even when nothing was selected and
            // nothing changed.
            CheckForEnableApplyButton();
            EnableButtons();
        }

        /// <summary>
        /// Ends the session of whichever mode is checked. For CSD or 485 the modem is hung up
        /// through a StatusWindow; for server mode the server link is closed and the keep-alive
        /// worker is stopped. Other handlers also call this with null arguments to tear down after
        /// a failed connect or a successful firmware check. The mode checkboxes are re-enabled and
        /// the action buttons disabled even when the hang-up failed.
        /// </summary>
        private void btDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)cbCSD.IsChecked || (bool)cb485.IsChecked)
            {
                try
                {
                    StatusWindow window = new StatusWindow(cbModemPhone.Text, cbPortsCSD.Text, cbBaudrate.Text,
                        (bool)_is2G.IsChecked, ModemActions.Disconnect, new AdjusterSettings(_isAdjuster, _isShowAll));
                    window.ShowDialog();

                    // A failed hang-up is turned into an exception so the catch shows it, and
                    // _isConnectedToCSD stays true.
                    if (!window.Successfully)
                        throw new Exception("Ошибка в процессе отключения сессии!");

                    _isConnectedToCSD = false;
                }
                catch (Exception ex)
                {
                    MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if ((bool)cbServer.IsChecked)
            {
                server.Disconnect();
                _isConnectedToServer = false;

                // Waits for the worker without freezing the UI: resetEvent is polled every 50 ms,
                // and between polls an empty Background-priority dispatcher call lets queued UI
                // work run. The same wait is used before each exchange further down.
                if (stayConnectionWorker.IsBusy)
                {
                    stayConnectionWorker.CancelAsync();
                    while (!resetEvent.WaitOne(50))
                    {
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate { });
                    }
                }
            }

            cbCSD.IsEnabled = true;
            cb485.IsEnabled = true;
            cbServer.IsEnabled = true;
            btDisconnect.IsEnabled = false;
            bt2B.IsEnabled = false;
            _btFirmware.IsEnabled = false;
            server.isTCPAnswer = false;
        }

        /// <summary>
        /// Opens the server-mode connection while holding ModbusProvider.LockThis, so no other
        /// holder of that lock reaches the device meanwhile. On failure it resets the controls
        /// through btDisconnect_Click and leaves _isConnectedToServer false, which bt2B_Click
        /// checks to abort. On success it marks the session open and enables Disconnect.
        /// </summary>
        private void ConnectToServer()
        {
            lock (ModbusProvider.LockThis)
            {
                StatusWindow window = new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text,
                    cbBaudrate.Text, true, ModemActions.GetConnectionWithModem);
                window.ShowDialog();

                if (!window.Successfully)
                {
                    btDisconnect_Click(null, null);
                    return;
                }

                btDisconnect.IsEnabled = true;
                _isConnectedToServer = true;
            }
        }

        #region Чекбоксы
        /// <summary>
        /// Makes the three mode checkboxes behave as a radio group: checking one unchecks the other
        /// two and enables only its own settings grid. Nothing changes while any session is open,
        /// and an unchecked sender returns at once, so the unchecking done here does not cascade.
        /// </summary>
        private void cbMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_isConnectedToCSD || _isConnectedToServer || !(bool)((ToggleButton)sender).IsChecked)
                return;

            switch (((ToggleButton)sender).Name)
            {
                case "cbCSD":
                    cb485.IsChecked = false;
                    cbServer.IsChecked = false;
                    GridCSD.IsEnabled = true;
                    Grid485.IsEnabled = false;
                    GridServer.IsEnabled = false;
                    break;
                case "cb485":
                    cbCSD.IsChecked = false;
                    cbServer.IsChecked = false;
                    GridCSD.IsEnabled = false;
                    Grid485.IsEnabled = true;
                    GridServer.IsEnabled = false;
                    break;
                case "cbServer":
                    cbCSD.IsChecked = false;
                    cb485.IsChecked = false;
                    GridCSD.IsEnabled = false;
                    Grid485.IsEnabled = false;
                    GridServer.IsEnabled = true;
                    break;
            }

            // The mode flags are read back from the boxes after the switch, so they match whatever
            // combination is now checked.
            _isAdjuster = (bool)cb485.IsChecked;
            _isServer = (bool)cbServer.IsChecked;

            // The SMS check worker is started for every mode except 485, but only once the window
            // has loaded and only if it is not already running.
            if (!_isAdjuster && IsLoaded && !checkSMSWorker.IsBusy)
                checkSMSWorker.RunWorkerAsync();

            if (_isAdjuster)
            {
                btUpdate.IsEnabled = true;

                bt2B.IsEnabled = false;
                _btFirmware.IsEnabled = true;
            }
            else if (_isServer)
            {
                // In server mode, Update needs both the modem phone and the own phone filled in,
                // and cbModemPhone_TextChanged is then run on each box to refresh its validation.
                btUpdate.IsEnabled = !string.IsNullOrEmpty(cbModemPhoneServer.Text) && !string.IsNullOrEmpty(cbOwnPhone.Text);
                cbModemPhone_TextChanged(cbModemPhoneServer, null);

                // cbModemPhone_TextChanged can change btUpdate.IsEnabled. The state after the
                // modem-phone check is kept, so the own-phone check can turn the button off but
                // cannot turn it back on. The final state is enabled only if it was enabled after
                // both checks.
                var oldUpdateRes = btUpdate.IsEnabled;

                cbModemPhone_TextChanged(cbOwnPhone, null);

                if (btUpdate.IsEnabled)
                    btUpdate.IsEnabled = oldUpdateRes;

                bt2B.IsEnabled = false;
                _btFirmware.IsEnabled = false;
            }
            else
            {
                btUpdate.IsEnabled = !string.IsNullOrEmpty(cbModemPhone.Text);
                cbModemPhone_TextChanged(cbModemPhone, null);

                bt2B.IsEnabled = false;
                _btFirmware.IsEnabled = false;
            }

            // The SMS tab is unavailable in 485 mode.
            tabPageSMS.IsEnabled = !_isAdjuster;

            CheckForEnableApplyButton();
        }
        #endregion
        /// <summary>
        /// Reads the device event log and saves it to a file. In server mode it can first place
        /// voice calls, then connects through ConnectToServer and stops the keep-alive worker. In
        /// the other modes it stops the inactivity worker and, if a CSD session is open to a phone
        /// different from last time, hangs that session up first. The exchange runs under
        /// ModbusProvider.LockThis. The outer finally then restores the cursor, restarts the
        /// workers and sets the mode and Disconnect buttons from the connection flags.
        /// </summary>
        private void bt2B_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    if (_isServer)
                    {
                        if (!_isConnectedToServer)
                        {
                            // With cbDialBSK checked, a voice call is retried until one succeeds
                            // or the user answers No. Answering No skips the call but still goes
                            // on to ConnectToServer.
                            if ((bool)cbDialBSK.IsChecked)
                            {
                                StatusWindow window;
                                do
                                {
                                    if (MyMessageBox.Show("Хотите совершить голосовой вызов?", "Состояние модема...", MessageBoxButton.YesNo,
                                        MessageBoxImage.Question) != MessageBoxResult.Yes) break;

                                    window = new StatusWindow(
                                        cbPortsServer.Text,
                                        cbModemPhoneServer.Text,
                                        cbOwnPhone.Text,
                                        cbBaudrate.Text,
                                        true,
                                        ModemActions.Connect);

                                    window.ShowDialog();

                                } while (!window.Successfully);
                            }

                            ConnectToServer();

                            // ConnectToServer leaves this flag false on failure. Returning here
                            // still runs the outer finally, which resets the buttons.
                            if (!_isConnectedToServer)
                                return;
                        }

                        if (stayConnectionWorker.IsBusy)
                        {
                            stayConnectionWorker.CancelAsync();
                            while (!resetEvent.WaitOne(50))
                            {
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate { });
                            }
                        }
                    }
                    else
                    {
                        if (inactionWorker.IsBusy)
                        {
                            inactionWorker.CancelAsync();
                            while (!resetEvent.WaitOne(50))
                            {
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate { });
                            }
                        }

                        // Если это не первый коннект и мы ранее уже подключались к устройству, при этом телефон модема изменился
                        if (_isConnectedToCSD && cbModemPhone.Text != phone_prev && !_isServer)
                        {
                            try
                            {
                                StatusWindow window = new StatusWindow(
                                    cbModemPhone.Text,
                                    cbPortsCSD.Text,
                                    cbBaudrate.Text,
                                    (bool)_is2G.IsChecked,
                                    ModemActions.Disconnect,
                                    new AdjusterSettings(_isAdjuster, _isShowAll));

                                window.ShowDialog();

                                if (!window.Successfully)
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

                    // Monitor.Enter with a ref flag lets the finally release the lock only when it
                    // was actually taken. Without it, an exception inside Enter could lead to an
                    // Exit on a lock this thread never held.
                    var lockTaken = false;

                    try
                    {
                        Monitor.Enter(ModbusProvider.LockThis, ref lockTaken);
                        // 1) Если это первый коннект или ранее отключались  
                        if ((!_isConnectedToCSD && !_isServer && !_isAdjuster) && !TryDial()) return;
                        Cursor = Cursors.Wait;  // меняем курсор на песочные часы

                        // In CSD mode the session counts as kept open only when cbDisconnect is
                        // checked. Otherwise _isConnectedToCSD is false, and the next read dials
                        // again through TryDial.
                        if (!_isAdjuster && !_isServer)
                            _isConnectedToCSD = (bool)cbDisconnect.IsChecked;

                        btDisconnect.IsEnabled = _isConnectedToCSD;
                        // phone_prev records this session's phone so the next call can detect a
                        // changed number.
                        phone_prev = cbModemPhone.Text;

                        // Yes reads the compressed log (GetArchiveEventLog) and No reads the full
                        // one (GetEventLog). Apart from that action, both branches run the same
                        // steps.
                        if (MyMessageBox.Show("Считать сжатую хронологию?", "Чтение хронологии...", MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            // The fields used depend on the mode. Server mode uses the server port
                            // and both phones; 485 mode uses cbPorts485; CSD mode uses cbPortsCSD.
                            // The last two also pass the 2G flag and the adjuster settings.
                            StatusWindow window = _isServer ? new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text,
                                cbBaudrate.Text, true, ModemActions.GetArchiveEventLog) :

                                                      _isAdjuster ? new StatusWindow(cbModemPhone.Text,
                                                                                    cbPorts485.Text,
                                                                                    cbBaudrate.Text,
                                                                                    (bool)_is2G.IsChecked,
                                                                                    ModemActions.GetArchiveEventLog,
                                                                                    new AdjusterSettings(_isAdjuster, _isShowAll)) :

                                                                                    new StatusWindow(cbModemPhone.Text,
                                                                                    cbPortsCSD.Text,
                                                                                    cbBaudrate.Text,
                                                                                    (bool)_is2G.IsChecked,
                                                                                    ModemActions.GetArchiveEventLog,
                                                                                    new AdjusterSettings(_isAdjuster, _isShowAll));

                            window.ShowDialog();

                            // A failed exchange or missing data raises an exception. The outer
                            // catch reports it, and in CSD mode it may also hang up the session.
                            if (window.Successfully && window.Data != null)
                            {
                                _errorControls.Clear();

                                // Cancelling the save dialog discards the received log without an
                                // error.
                                if (_saveFileDialog.ShowDialog(this) == true)
                                {
                                    Stream stream;
                                    if ((stream = _saveFileDialog.OpenFile()) != null)
                                    {
                                        stream.Write(window.Data, 0, window.Data.Length);
                                    }
                                    stream.Close();
                                }

                                // In server mode the connection flags are left as they are.
                                // Returning here still runs both finally blocks.
                                if (_isServer) return;

                                // если текущий коннект - не первый, то наиболее вероятно что все это время мы были подключены, 
                                // тем самым переключения CSD происходило плавно.
                                if (!_isAdjuster)
                                    _isConnectedToCSD = (bool)cbDisconnect.IsChecked;

                                btDisconnect.IsEnabled = _isConnectedToCSD;
                                phone_prev = cbModemPhone.Text;
                            }
                            else
                                throw new Exception("Журнал событий не получен! Попробуйте снова.");
                        }
                        else
                        {
                            // Same steps as the compressed branch above; only the ModemActions
                            // value differs.
                            StatusWindow window = _isServer ? new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text,
                                cbOwnPhone.Text, cbBaudrate.Text, true, ModemActions.GetEventLog) :

                                                      _isAdjuster ? new StatusWindow(cbModemPhone.Text,
                                                                                    cbPorts485.Text,
                                                                                    cbBaudrate.Text,
                                                                                    (bool)_is2G.IsChecked,
                                                                                    ModemActions.GetEventLog,
                                                                                    new AdjusterSettings(_isAdjuster, _isShowAll)) :

                                                                                    new StatusWindow(cbModemPhone.Text,
                                                                                    cbPortsCSD.Text,
                                                                                    cbBaudrate.Text,
                                                                                    (bool)_is2G.IsChecked,
                                                                                    ModemActions.GetEventLog,
                                                                                    new AdjusterSettings(_isAdjuster, _isShowAll));

                            window.ShowDialog();

                            if (window.Successfully && window.Data != null)
                            {
                                _errorControls.Clear();

                                if (_saveFileDialog.ShowDialog(this) == true)
                                {
                                    Stream stream;
                                    if ((stream = _saveFileDialog.OpenFile()) != null)
                                    {
                                        stream.Write(window.Data, 0, window.Data.Length);
                                    }
                                    stream.Close();
                                }

                                if (_isServer) return;

                                // если текущий коннект - не первый, то наиболее вероятно что все это время мы были подключены, 
                                // тем самым переключения CSD происходило плавно.
                                if (!_isAdjuster)
                                    _isConnectedToCSD = (bool)cbDisconnect.IsChecked;

                                btDisconnect.IsEnabled = _isConnectedToCSD;
                                phone_prev = cbModemPhone.Text;
                            }
                            else
                                throw new Exception("Журнал событий не получен! Попробуйте снова.");
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(ModbusProvider.LockThis);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure above is shown to the user. In CSD mode the device is then
                    // polled with one Modbus request. If that returns null or a reply whose length
                    // is not 7 bytes, the session is hung up through a Disconnect StatusWindow. A
                    // new unsignalled App.AbortingOperation is set before the poll, so it starts
                    // with a fresh abort event.
                    MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);

                    if (!_isServer && !_isAdjuster)
                    {
                        // Проверка ошибки на предмет отсутствия сetCSD в новой прошивке
                        App.AbortingOperation = new ManualResetEvent(false);
                        List<byte> tmp = Modbus.GetFunction(252, 3, 0, 28, 0, 1);
                        if (tmp == null || tmp.Count != 7)
                        {
                            try
                            {
                                StatusWindow window = new StatusWindow(cbModemPhone.Text, cbPortsCSD.Text, cbBaudrate.Text,
                                   (bool)_is2G.IsChecked, ModemActions.Disconnect, new AdjusterSettings(_isAdjuster, _isShowAll));
                                window.ShowDialog();

                                if (!window.Successfully)
                                    throw new Exception("Ошибка в процессе отключения сессии!");

                                _isConnectedToCSD = false;
                                btDisconnect.IsEnabled = false;
                            }
                            catch (Exception error)
                            {
                                MyMessageBox.Show(error.Message, "Информация о ошибке",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns above. It resets the abort event
                // and the cursor and tears down a server session whose port has closed. It also
                // restarts the worker that fits the mode, hangs up a CSD session when cbDisconnect
                // is not checked, and locks the mode checkboxes while any session stays open.
                App.AbortingOperation = new ManualResetEvent(false);
                Cursor = Cursors.Arrow; // меняем курсор на обычный

                if (_isServer && !server.IsOpen)
                    btDisconnect_Click(null, null);

                // The keep-alive worker stopped at the start is resumed only while the server
                // session is still open.
                if (_isServer && _isConnectedToServer && !stayConnectionWorker.IsBusy)
                    stayConnectionWorker.RunWorkerAsync();

                // inactionWorker runs only while a CSD session is open; it was cancelled at the
                // start of this handler.
                if (_isConnectedToCSD && !_isServer)
                    inactionWorker.RunWorkerAsync();

                if (_isConnectedToCSD && !(bool)cbDisconnect.IsChecked && !_isServer) // если ранее при подключении у нас был выбран флаг отключения от сотового оператора
                    try
                    {
                        StatusWindow window = new StatusWindow(cbModemPhone.Text, cbPortsCSD.Text, cbBaudrate.Text,
                            (bool)_is2G.IsChecked, ModemActions.Disconnect, new AdjusterSettings(_isAdjuster, _isShowAll));
                        window.ShowDialog();

                        if (!window.Successfully)
                            throw new Exception("Ошибка в процессе отключения сессии!");

                        _isConnectedToCSD = false;
                        btDisconnect.IsEnabled = false;
                    }
                    catch (Exception error)
                    {
                        MyMessageBox.Show(error.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                // Switching mode is allowed only when no session is open; otherwise Disconnect is
                // the only way out.
                if (!_isConnectedToCSD && !_isConnectedToServer)
                {
                    cbCSD.IsEnabled = true;
                    cb485.IsEnabled = true;
                    cbServer.IsEnabled = true;
                    btDisconnect.IsEnabled = false;
                }
                else
                {
                    cbCSD.IsEnabled = false;
                    cb485.IsEnabled = false;
                    cbServer.IsEnabled = false;
                    btDisconnect.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Runs a firmware check over the server port. The keep-alive worker is stopped first. A
        /// successful check ends the session through btDisconnect_Click, which clears
        /// _isConnectedToServer and so keeps the worker stopped. Otherwise the worker is restarted
        /// with a fresh abort event while the server session is open.
        /// </summary>
        private void btFirmware_Click(object sender, EventArgs e)
        {
            if (stayConnectionWorker.IsBusy)
            {
                stayConnectionWorker.CancelAsync();
                while (!resetEvent.WaitOne(50))
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate { });
                }
            }

            StatusWindow window = new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text,
                cbBaudrate.Text, true, ModemActions.CheckFirmware);
            window.ShowDialog();

            if (window.Successfully)
                btDisconnect_Click(null, null);

            if (_isServer && _isConnectedToServer && !stayConnectionWorker.IsBusy)
            {
                App.AbortingOperation = new ManualResetEvent(false);
                stayConnectionWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Setting Handled to true drops the typed text, so characters matching regexMask are
        /// rejected. The three handlers below apply the same rule to the other phone boxes.
        /// </summary>
        private void cbModemPhone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = regexMask.IsMatch(e.Text);
        }

        private void cbModemPhoneServer_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = regexMask.IsMatch(e.Text);
        }

        private void cbOwnPhone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = regexMask.IsMatch(e.Text);
        }

        private void cbSMSPhone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = regexMask.IsMatch(e.Text);
        }

        /// <summary>
        /// Validates the SIM 1 number as it is typed. An empty box, or up to 20 characters of
        /// digits with an optional leading plus, is accepted and stored through
        /// _data.SetSIM1Number. Anything else is coloured with errorForeground, kept in
        /// _errorControls and not stored. For example, "+12345" passes, while "12-34" or a 21-digit
        /// number fails.
        /// </summary>
        private void tbOwnPhone1_TextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;

            if (box != null)
            {
                var text = box.Text;
                if (text.Length > 0)
                {
                    Regex alarmPhoneMask = new Regex(@"^\+?[0-9]+$");
                    if (text.Length > 20 || !alarmPhoneMask.IsMatch(text))
                    {
                        // The error path calls only EnableButtons, so the stored number keeps its
                        // last valid value and the Apply button is not re-checked.
                        box.Foreground = box.BorderBrush = errorForeground;
                        box.ToolTip = "Длина номера не может быть больше 20 символов или номер введен с ошибками!";

                        if (!_errorControls.Contains(box))
                            _errorControls.Add(box);

                        EnableButtons();
                        return;
                    }
                }
                
                box.Foreground = normalForeground;
                box.BorderBrush = normalBorder;
                box.ToolTip = null;
                // Removing a box that is not in the list leaves the list unchanged, so this is
                // safe on every valid edit.
                _errorControls.Remove(box);
                
                _data.SetSIM1Number(box.Text);

                CheckForEnableApplyButton();
                EnableButtons();
            }
        }

        /// <summary>
        /// Same checks as tbOwnPhone1_TextChanged; a valid number is stored through
        /// _data.SetSIM2Number.
        /// </summary>
        private void tbOwnPhone2_TextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;

            if (box != null)
            {
                var text = box.Text;
                if (text.Length > 0)
                {
                    Regex alarmPhoneMask = new Regex(@"^\+?[0-9]+$");
                    if (text.Length > 20 || !alarmPhoneMask.IsMatch(text))
                    {
                        box.Foreground = box.BorderBrush = errorForeground;
                        box.ToolTip = "Длина номера не может быть больше 20 символов или номер введен с ошибками!";

                        if (!_errorControls.Contains(box))
                            _errorControls.Add(box);

                        EnableButtons();
                        return;
                    }
                }

                box.Foreground = normalForeground;
                box.BorderBrush = normalBorder;
                box.ToolTip = null;
                _errorControls.Remove(box);

                _data.SetSIM2Number(box.Text);

                CheckForEnableApplyButton();
                EnableButtons();
            }
        }

        /// <summary>
        /// Clicking this grid opens the About dialog modally, and the enter and leave handlers
        /// below show a hand cursor over it.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var about = new About();
            about.ShowDialog();
        }

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Hand;
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Only switches the cursor to the help shape. It returns to an arrow when something else
        /// resets it, such as Grid_MouseLeave or the finally of bt2B_Click.
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Help;
        }
        #endregion ============================================================= End Events handlers ======================================================================
    }
}
