/*
 * Saves the window's connection settings to a binary file and loads them back, and runs the two
 * main modem exchanges: reading settings from the modem and writing edited settings back.
 * ReadConfigFile and WriteConfigFile share one fixed field order, so a field added to one must be
 * added to the other at the same position. The read and save handlers first stop the background
 * worker for the active mode and take the ModbusProvider.LockThis monitor. They then run a modal
 * StatusWindow that does the exchange, and their finally blocks restore the cursor, restart
 * workers and set whether the mode panels can be used. ModemData holds the last values read from
 * the modem and _data an editable clone; the text-change validators write into _data, record
 * invalid controls in _errorControls, and allow writing only while that list is empty and the two
 * copies differ.
 */
namespace MideNex
{
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Ports;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        #region методы
        /// <summary>
        /// считывание конфигурации
        /// </summary>
        private void ReadConfigFile()
        {
            // Declared outside the using so the finally block can also close it. The outer catch
            // treats any failure, including a missing or truncated file, as a reason to rewrite
            // the file.
            BinaryReader reader = null;
            try
            {
                // FileMode.Open throws when the file does not exist, which lands in the catch
                // below. Fields are read in the order WriteConfigFile writes them: port, phone,
                // baud index, phone list, template list, 2G flag, own phone, four checkbox flags,
                // then the baud index again.
                using (reader = new BinaryReader(new FileStream(Path.Combine(Common.StartupDirectory, Common.BINARY_FILE_NAME), FileMode.Open)))
                {
                    // порт
                    string port = reader.ReadString();
                    // телефон
                    string phone = reader.ReadString();
                    // перезаполним список портов
                    if (cbPortsCSD.Items.Contains(port))
                    {
                        // Only cbPortsCSD is checked for the saved port; the same value is then
                        // assigned to the 485 and server lists as well.
                        cbPortsCSD.SelectedItem = port;
                        cbPorts485.SelectedItem = port;
                        cbPortsServer.SelectedItem = port;
                    }
                    else
                    {
                        // The saved port is not in the list, so the first available CSD port is
                        // selected, or the selection is cleared when the list is empty.
                        if (cbPortsCSD.Items.Count > 0) cbPortsCSD.SelectedIndex = 0;
                        else cbPortsCSD.SelectedIndex = -1;
                    }

                    // скорость
                    cbBaudrate.SelectedIndex = reader.ReadInt32();

                    // перезаполним список телефонов
                    int lenght = reader.ReadInt32();
                    // The post-decrement runs the body exactly lenght times, and a zero or
                    // negative count skips it. Numbers already in Common.ArchiveOfPhones are
                    // skipped, so loading again adds no duplicates to the archive or to the three
                    // phone lists.
                    while (lenght-- > 0)
                    {
                        string ofPhone = reader.ReadString();
                        if (!Common.ArchiveOfPhones.Contains(ofPhone))
                        {
                            Common.ArchiveOfPhones.Add(ofPhone);
                            cbModemPhone.Items.Add(ofPhone);
                            cbModemPhoneServer.Items.Add(ofPhone);
                            cbOwnPhone.Items.Add(ofPhone);
                        }
                    }

                    // перезаполним список шаблонов
                    int length2 = reader.ReadInt32();
                    // Each template is a name and data string pair. If the name already exists,
                    // its current data is kept and the stored pair is discarded.
                    while (length2-- > 0)
                    {
                        string name = reader.ReadString();
                        string data = reader.ReadString();
                        if (!Common.ArchiveOfTemplates.ContainsKey(name))
                        {
                            Common.ArchiveOfTemplates.Add(name, data);
                            cbTemplate.Items.Add(name);
                        }
                    }

                    // The phone selection is applied only after the archived numbers are added, so
                    // a saved number that exists only in the file can still be selected.
                    if (cbModemPhone.Items.Contains(phone))
                    {
                        cbModemPhone.SelectedItem = phone;
                    }
                    else
                    {
                        if (cbModemPhone.Items.Count > 0) cbModemPhone.SelectedIndex = 0;
                        else cbModemPhone.SelectedIndex = -1;
                    }

                    // Each trailing boolean is read in its own try. A failed read sets that
                    // checkbox to false and the method goes on to the next field instead of
                    // reaching the outer catch.
                    try { _is2G.IsChecked = reader.ReadBoolean(); }
                    catch (Exception) { _is2G.IsChecked = false; }

                    // The own phone number is selected in cbOwnPhone further below if that list
                    // contains it.
                    string ownPhone = reader.ReadString();
                    while (length2-- > 0)
                    {
                        string num = reader.ReadString();
                        if (!Common.ArchiveOfPhones.Contains(num))
                        {
                            Common.ArchiveOfPhones.Add(num);
                        }
                    }
                    // The server phone list is matched against the same saved phone as the
                    // direct-mode list, because WriteConfigFile stores whichever of the two was
                    // active.
                    if (cbModemPhoneServer.Items.Contains(phone))
                        cbModemPhoneServer.SelectedItem = phone;
                    else
                    {
                        if (cbModemPhoneServer.Items.Count > 0) cbModemPhoneServer.SelectedIndex = 0;
                        else cbModemPhoneServer.SelectedIndex = -1;
                    }

                    if (cbOwnPhone.Items.Contains(ownPhone))
                        cbOwnPhone.SelectedItem = ownPhone;
                    else
                    {
                        if (cbOwnPhone.Items.Count > 0) cbOwnPhone.SelectedIndex = 0;
                        else cbOwnPhone.SelectedIndex = -1;
                    }

                    // The disconnect flag and the three mode flags follow in the order
                    // WriteConfigFile writes them.
                    try { cbDisconnect.IsChecked = reader.ReadBoolean(); }
                    catch (Exception) { cbDisconnect.IsChecked = false; }
                    try { cbCSD.IsChecked = reader.ReadBoolean(); }
                    catch (Exception) { cbCSD.IsChecked = false; }
                    try { cb485.IsChecked = reader.ReadBoolean(); }
                    catch (Exception) { cb485.IsChecked = false; }
                    try { cbServer.IsChecked = reader.ReadBoolean(); }
                    catch (Exception) { cbServer.IsChecked = false; }

                    // The baud index is stored twice; this second value, at the end of the file,
                    // replaces the one applied earlier.
                    cbBaudrate.SelectedIndex = reader.ReadInt32();
                }



            }
            catch
            {
                // Any failure while opening or parsing rewrites the file from the current
                // controls, so the next start reads a complete record in the current layout.
                WriteConfigFile();
            }
            finally { if (reader != null) reader.Close(); }
        }
        /// <summary>
        /// запись конфигурации
        /// </summary>
        private void WriteConfigFile()
        {
            // Declared outside the using so finally can close it; write failures are swallowed by
            // the empty catch.
            BinaryWriter writer = null;
            try
            {
                // FileMode.Create truncates an existing file, so the whole record is rewritten on
                // each call.
                using (writer = new BinaryWriter(new FileStream(Path.Combine(Common.StartupDirectory, Common.BINARY_FILE_NAME), FileMode.Create)))
                {
                    // телефон
                    string phone = _isServer ? cbModemPhoneServer.Text
                        : cbModemPhone.Text;
                    // порт
                    string port = "";
                    // The port saved comes from the list for the active mode: server first, then
                    // the 485 adjuster mode, otherwise CSD. With no selection an empty string is
                    // written; ReadConfigFile will not find it in the CSD list and falls back to
                    // the first port.
                    ComboBox cb = _isServer ? cbPortsServer : _isAdjuster ? cbPorts485 : cbPortsCSD;
                    if (cb.Items.Count > 0 && cb.SelectedIndex >= 0)
                        port = cb.SelectedItem.ToString();
                    // запишем порт
                    writer.Write(port);
                    // запишем телефон
                    writer.Write(phone);
                    // запишем скорость
                    writer.Write(cbBaudrate.SelectedIndex);
                    // запишем телефоны
                    writer.Write(Common.ArchiveOfPhones.Count);
                    // The count is written before the items so ReadConfigFile knows how many
                    // strings to read.
                    foreach (string t in Common.ArchiveOfPhones)
                    {
                        writer.Write(t);
                    }
                    // запишем шаблоны
                    writer.Write(Common.ArchiveOfTemplates.Count);
                    // Each template is written as key then value, the pair order ReadConfigFile
                    // expects.
                    foreach (var t in Common.ArchiveOfTemplates)
                    {
                        writer.Write(t.Key);
                        writer.Write(t.Value);
                    }

                    // The fields from here on are the ones ReadConfigFile reads one by one, with a
                    // fallback for each boolean.
                    writer.Write(_is2G.IsChecked.Value);
                    string ownPhone = cbOwnPhone.Text;
                    writer.Write(ownPhone);
                    writer.Write(cbDisconnect.IsChecked.Value);
                    writer.Write(cbCSD.IsChecked.Value);
                    writer.Write(cb485.IsChecked.Value);
                    writer.Write(cbServer.IsChecked.Value);

                    // Second copy of the baud index, which ReadConfigFile reads last.
                    writer.Write(cbBaudrate.SelectedIndex);
                }
            }
            catch { }
            finally { if (writer != null) writer.Close(); }
        }
        /// <summary>
        /// разрешение кнопки "Записать"
        /// </summary>
        private void CheckForEnableApplyButton()
        {
            // Any control that is failing validation blocks writing, whatever the data.
            if (_errorControls.Count > 0)
            {
                btApply.IsEnabled = false;
                return;
            }

            // The button is enabled only when the edited copy _data compares unequal to ModemData
            // and _data reports IsInit. Unchanged data therefore keeps the button disabled.
            btApply.IsEnabled = ModemData != _data && _data.IsInit;

            return;
        }
        /// <summary>
        /// разрешение элементов в зависимости от типа модема
        /// "официального" или "китайского"
        /// </summary>
        private void EnableButtons()
        {
            // Applies the same rule as CheckForEnableApplyButton: validation errors disable the
            // apply button, otherwise it follows the ModemData/_data comparison.
            if (_errorControls.Count > 0)
            {
                btApply.IsEnabled = false;
                return;
            }

            btApply.IsEnabled = ModemData != _data && _data.IsInit;

            return;
        }


        #endregion

        #region Handlers
        /// <summary>
        /// обработчик данных по кнопке
        /// "Получить данные о модеме"
        /// </summary>
        private void btUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Set only after a successful read. The finally block uses it to refresh the panel, so
            // a failed read leaves the displayed values alone.
            bool updated = false;
            try
            {
                #region подготовительные действия
                // сохраним телефоны
                if (_isServer)
                {
                    // Non-empty numbers typed into the server and own-phone boxes are added to the
                    // shared archive and to their lists, so WriteConfigFile saves them.
                    if (!Common.ArchiveOfPhones.Contains(cbModemPhoneServer.Text) && cbModemPhoneServer.Text != "")
                    {
                        Common.ArchiveOfPhones.Add(cbModemPhoneServer.Text);
                        cbModemPhoneServer.Items.Add(cbModemPhoneServer.Text);
                    }
                    if (!Common.ArchiveOfPhones.Contains(cbOwnPhone.Text) && cbOwnPhone.Text != "")
                    {
                        Common.ArchiveOfPhones.Add(cbOwnPhone.Text);
                        cbOwnPhone.Items.Add(cbOwnPhone.Text);
                    }
                    // если нет соединения
                    if (!_isConnectedToServer)
                    {
                        // если нужно совешить голосовой вызов
                        if (cbDialBSK.IsChecked.Value)
                            while (true)
                            {
                                // Repeats until a voice call succeeds. Any answer other than Yes
                                // leaves the handler, and the finally block below still runs.
                                if (MyMessageBox.Show("Хотите совершить голосовой вызов?", "Состояние модема...", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                                    return;
                                StatusWindow status1 = new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true, ModemActions.Connect);
                                status1.ShowDialog();
                                if (status1.Successfully) break;
                            }
                        // If ConnectToServer leaves _isConnectedToServer false, the read is
                        // abandoned.
                        ConnectToServer();
                        if (!_isConnectedToServer)
                        {
                            return;
                        }
                    }

                    // The keep-alive worker is stopped before the exchange so it does not use the
                    // connection at the same time. The finally block restarts it while the server
                    // connection remains.
                    if (stayConnectionWorker.IsBusy)
                    {
                        stayConnectionWorker.CancelAsync();
                        // Waits in 50 ms slices for resetEvent. Between slices it runs an empty
                        // delegate through the dispatcher at Background priority, so queued UI
                        // work of higher priority is processed and the window keeps responding
                        // while the worker finishes.
                        while (!resetEvent.WaitOne(50))
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                    }
                }
                else
                {// если работходится работать с модемом напрямую
                    // если еще работает таймер бездействия
                    if (inactionWorker.IsBusy)
                    {
                        // The inactivity worker is stopped for the same reason; the finally block
                        // restarts it while the CSD session stays open.
                        inactionWorker.CancelAsync();
                        // в интересах корректного завершения потока ждем 
                        // его заверешения
                        while (!resetEvent.WaitOne(50))
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                    }
                    // если устанволена телефонная связь и изменяем телефон
                    if (_isConnectedToCSD && cbModemPhone.Text != phone_prev && !_isServer)
                    {   // отключим сессию
                        // When a CSD session is open and the phone number has changed since the
                        // last successful read (phone_prev), the old session is closed first. A
                        // failed disconnect only shows a warning, and the read still goes on.
                        try
                        {
                            StatusWindow window = new StatusWindow(cbModemPhone.Text,
                                cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
                                ModemActions.Disconnect,
                                new AdjusterSettings(_isAdjuster, _isShowAll));
                            window.ShowDialog();
                            if (!window.Successfully)
                                throw new Exception("Ошибка в процессе отключения сессии!");
                            // нет соединения
                            _isConnectedToCSD = false;
                            // отключим кнопку
                            btDisconnect.IsEnabled = false;
                        }
                        catch (Exception ex)
                        {
                            MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }// if
                     // сохраним телефон
                    if (!Common.ArchiveOfPhones.Contains(cbModemPhone.Text) && cbModemPhone.Text != "")
                    {
                        // Archiving the number offers it again next time and lets WriteConfigFile
                        // save it.
                        Common.ArchiveOfPhones.Add(cbModemPhone.Text);
                        cbModemPhone.Items.Add(cbModemPhone.Text);
                    }
                }
                #endregion
                // Monitor.Enter with ref lockTaken sets the flag only if the lock was acquired, so
                // the finally block releases exactly what was taken. ModbusProvider.LockThis is
                // held for the whole modal exchange, so other code that takes it waits until the
                // dialog closes.
                bool lockTaken = false;
                try
                {
                    // блокируем ModbusProvider
                    Monitor.Enter(ModbusProvider.LockThis, ref lockTaken);
                    #region попытка дозвониться в случае непрямого подключения
                    // если нет соединения с модемом
                    // в случае работы напрямую
                    if (!_isConnectedToCSD && !_isServer && !_isAdjuster)
                    {
                        // Dialling is needed only in direct CSD mode without an open session. If
                        // TryDial fails the method returns, and the finally blocks release the
                        // lock and restore the controls.
                        if (!TryDial())
                            return;
                    }// if
                    #endregion
                    #region попытка получить данные из модема
                    StatusWindow status;
                    // The wait cursor is reset in the outer finally on every exit path.
                    this.Cursor = Cursors.Wait;
                    if (!_isServer)
                    {
                        if (!_isAdjuster)
                        {
                            // With cbDisconnect checked, the GetModemSettingsWithoutDisconnect
                            // action is used and the block below marks the CSD session open.
                            // Unchecked uses GetModemSettings and marks it closed.
                            if (cbDisconnect.IsChecked.Value)
                                status = new StatusWindow(cbModemPhone.Text,
                                cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
                                ModemActions.GetModemSettingsWithoutDisconnect,
                                new AdjusterSettings(_isAdjuster, _isShowAll));
                            else
                                status = new StatusWindow(cbModemPhone.Text,
                                    cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
                                    ModemActions.GetModemSettings,
                                    new AdjusterSettings(_isAdjuster, _isShowAll));
                        }
                        else
                        {
                            // In 485 mode the port comes from cbPorts485 and no dialling or
                            // session flag is involved.
                            status = new StatusWindow(cbModemPhone.Text,
                                cbPorts485.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
                                ModemActions.GetModemSettings,
                                new AdjusterSettings(_isAdjuster, _isShowAll));
                        }
                    }
                    else
                    {
                        // Server mode uses a separate StatusWindow constructor that takes the
                        // server port, the modem phone and the own phone.
                        status = new StatusWindow(cbPortsServer.Text,
                            cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true,
                            ModemActions.GetModemSettings);
                    }
                    // ShowDialog blocks until the exchange window closes; the result is read from
                    // its Successfully and Data properties.
                    status.ShowDialog();
                    if (status.Successfully && status.Data != null)
                    {
                        // очистим список контроллеров, в которых нет соответсвия введенных
                        // значений, ибо в методе showModbusData() idNum изменился.
                        _errorControls.Clear();
                        // ModemData keeps the values as read, and _data is a clone that the
                        // editors change. Comparing the two shows whether anything was edited.
                        ModemData = new ModemSettings(status.Data);
                        _data = (ModemSettings)ModemData.Clone();
                        updated = true;
                        // The accept-firmware button is updated only for VPoInt from 700 to 799.
                        // For example, 712 shows it when GetBitAccept is true and hides it
                        // otherwise, while 800 leaves its visibility as it was.
                        if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
                            btAcceptFirmware.Visibility =
                                ModemData.GetBitAccept() ?
                                Visibility.Visible :
                                Visibility.Hidden;
                        // With the check option on, the firmware handler runs right after a
                        // successful server read, still inside the ModbusProvider lock.
                        if (_isServer && cbCheckFirmware.IsChecked.Value)
                        {
                            btFirmware_Click(null, null);
                        }
                        #region дополнительные модификации
                        if (!_isServer)
                        {
                            if (!_isAdjuster)
                            {
                                if (!cbDisconnect.IsChecked.Value) _isConnectedToCSD = false;
                                else _isConnectedToCSD = true;
                            }
                            // phone_prev records the number this data came from; the preparation
                            // step compares against it to spot a changed number on the next read.
                            btDisconnect.IsEnabled = _isConnectedToCSD;
                            phone_prev = cbModemPhone.Text;
                        }
                        #endregion
                    }
                    else
                    {
                        // An unsuccessful or empty result is turned into an exception, so the
                        // catch below shows it and may close the session.
                        throw new Exception("Параметры модема не получены! Попробуйте снова.");
                    }
                    #endregion
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(ModbusProvider.LockThis);
                }
            }
            catch (Exception ex)
            {
                // Every failure is shown to the user. In direct CSD mode without the keep-session
                // option, a Disconnect exchange then follows, and its own failure is reported
                // separately.
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);

                // если не было попыток отключения сессии
                if (!cbDisconnect.IsChecked.Value && !_isServer && !_isAdjuster)
                {
                    try
                    {
                        StatusWindow window = new StatusWindow(cbModemPhone.Text,
                            cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
                            ModemActions.Disconnect,
                            new AdjusterSettings(_isAdjuster, _isShowAll));
                        window.ShowDialog();
                        if (!window.Successfully)
                            throw new Exception("Ошибка в процессе отключения сессии!");
                        // нет соединения
                        _isConnectedToCSD = false;
                        // отключим кнопку
                        btDisconnect.IsEnabled = false;
                    }
                    catch (Exception exc)
                    {
                        MyMessageBox.Show(exc.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns above, to restore the cursor,
                // refresh the panel after a read, restart the workers for open connections and set
                // the mode panels.
                this.Cursor = Cursors.Arrow;

                // если было обновлениe данных
                if (updated)
                    UpdatePanelElements(true);

                //Включаем опрос
                if (_isServer && _isConnectedToServer && !stayConnectionWorker.IsBusy)
                    stayConnectionWorker.RunWorkerAsync();

                // если есть соедение с модемом
                if (_isConnectedToCSD && !_isServer && !inactionWorker.IsBusy)
                    inactionWorker.RunWorkerAsync();

                // разрешим или запретим панели выбора
                if (!_isConnectedToCSD && !_isConnectedToServer)
                {
                    // With no connection the user may switch mode. While any connection is open
                    // the mode checkboxes are locked and disconnect is available.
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
                    // The firmware-related buttons are enabled on this connected path; the other
                    // branch does not change them.
                    bt2B.IsEnabled = true;
                    _btFirmware.IsEnabled = true;
                }
            }

        }
        /// <summary>
        /// обработчик по кнопке "Записать"
        /// </summary>
        private void btApply_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same preparation, lock and dial steps as btUpdate_Click, then writes
            // _data to the modem and reads it back.
            try
            {
                // сохраним телефоны
                if (_isServer)
                {
                    if (!Common.ArchiveOfPhones.Contains(cbModemPhoneServer.Text) && cbModemPhoneServer.Text != "")
                    {
                        Common.ArchiveOfPhones.Add(cbModemPhoneServer.Text);
                        cbModemPhoneServer.Items.Add(cbModemPhoneServer.Text);
                    }
                    if (!Common.ArchiveOfPhones.Contains(cbOwnPhone.Text) && cbOwnPhone.Text != "")
                    {
                        Common.ArchiveOfPhones.Add(cbOwnPhone.Text);
                        cbOwnPhone.Items.Add(cbOwnPhone.Text);
                    }
                    // если нет соединения
                    if (!_isConnectedToServer)
                    {
                        // если нужно совешить голосовой вызов
                        if (cbDialBSK.IsChecked.Value)
                            while (true)
                            {
                                // Unlike btUpdate_Click, declining the voice call here only ends
                                // the loop, and ConnectToServer is still attempted.
                                if (MyMessageBox.Show("Хотите совершить голосовой вызов?", "Состояние модема...",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) break;
                                StatusWindow status1 = new StatusWindow(cbPortsServer.Text, cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true, ModemActions.Connect);
                                status1.ShowDialog();
                                if (status1.Successfully) break;
                            }
                        ConnectToServer();
                        if (!_isConnectedToServer)
                        {
                            return;
                        }
                    }

                    if (stayConnectionWorker.IsBusy)
                    {
                        stayConnectionWorker.CancelAsync();
                        // The same wait as in btUpdate_Click, here done through this window's own
                        // Dispatcher.
                        while (!resetEvent.WaitOne(50))
                            Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                    }
                }
                else
                {
                    // если еще работает таймер бездействия
                    if (inactionWorker.IsBusy)
                    {
                        // Direct mode here does not check for a changed phone number before
                        // writing.
                        inactionWorker.CancelAsync();
                        // в интересах корректного завершения потока ждем 
                        // его заверешения
                        while (!resetEvent.WaitOne(50))
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                    }

                    // сохраним телефон
                    if (!Common.ArchiveOfPhones.Contains(cbModemPhone.Text) && cbModemPhone.Text != "")
                    {
                        Common.ArchiveOfPhones.Add(cbModemPhone.Text);
                        cbModemPhone.Items.Add(cbModemPhone.Text);
                    }
                }

                // Same lock protocol as btUpdate_Click. The nested btUpdate_Click call below takes
                // the monitor again on the same thread, which Monitor allows, and its own finally
                // releases only that inner acquisition.
                bool lockTaken = false;
                try
                {
                    // блокируем ModbusProvider
                    Monitor.Enter(ModbusProvider.LockThis, ref lockTaken);

                    #region попытка дозвониться в случае непрямого подключения
                    // если нет соединения с модемом
                    // в случае работы напрямую
                    if (!_isConnectedToCSD && !_isServer && !_isAdjuster)
                    {
                        if (!TryDial())
                            return;
                    }
                    #endregion

                    #region попытка записать данные в модем
                    this.Cursor = Cursors.Wait;

                    // Server mode passes _data.Data through the server constructor. Direct and 485
                    // modes also pass AdjusterSettings whose four flags mark which of
                    // InternalTemp, IdNum, Ubat and Uext differ between ModemData and _data; if
                    // only IdNum was edited, the flags are false, true, false, false.
                    StatusWindow status = _isServer ? new StatusWindow(cbPortsServer.Text,
                            cbModemPhoneServer.Text, cbOwnPhone.Text, cbBaudrate.Text, true,
                            ModemActions.SaveModemSettings, _data.Data) :
                            new StatusWindow(cbModemPhone.Text,
                            _isAdjuster ? cbPorts485.Text : cbPortsCSD.Text,
                            cbBaudrate.Text, _is2G.IsChecked.Value, ModemActions.SaveModemSettings, _data.Data,
                            new AdjusterSettings(_isAdjuster, _isShowAll,
                            !(ModemData.InternalTemp == _data.InternalTemp),
                            ModemData.IdNum != _data.IdNum,
                            ModemData.Ubat != _data.Ubat,
                            ModemData.Uext != _data.Uext));
                    status.ShowDialog();
                    // если данные записались успешно
                    if (status.Successfully)
                    {
                        // When _isShowAll is set, InternalTemp is copied from ModemData into _data
                        // before cloning, so the kept value is the one read from the modem.
                        if (_isShowAll)
                            _data.SetInternalTemp(ModemData.InternalTemp);
                        // ModemData becomes a clone of the written data, and the panel is
                        // refreshed. btUpdate_Click then reads the modem again so the display
                        // shows what the modem now holds, with update raised only around that
                        // call.
                        ModemData = (ModemSettings)_data.Clone();
                        UpdatePanelElements();
                        update = true;
                        btUpdate_Click(null, null); update = false;
                    }
                    else
                    {
                        // A failed save is reported through the catch below.
                        throw new Exception("Параметры модема не сохранены! Попробуйте снова.");
                    }
                    #endregion
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(ModbusProvider.LockThis);
                }
            }
            catch (Exception ex)
            {
                // Errors from connecting, dialling or saving all end up here; unlike
                // btUpdate_Click, no disconnect follows.
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // восстановим указатель мыши
                this.Cursor = Cursors.Arrow;

                // разрешим или запретим панели выбора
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
        /// возвращает список найденных COM-портов
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<string> GetNamesOfPorts()
        {
            try
            {
                // SerialPort.GetPortNames returns names from the system, which may carry extra
                // text around the COMn part.
                List<string> listPorts = new List<string>(SerialPort.GetPortNames());
                // оставляем только имя вида COMn
                Regex rg = new Regex(@"^(.*)(COM[0-9]+)(.*)$");
                for (int i = 0; i < listPorts.Count; i++)
                {
                    // A name that contains COM followed by digits is cut down to that part, and
                    // names with no match are kept as they are.
                    if (rg.IsMatch(listPorts[i]))
                    {
                        Match mt = rg.Match(listPorts[i]);
                        listPorts[i] = mt.Groups[2].Value;
                    }
                }
                // сортируем
                if (listPorts.Count > 0)
                {
                    // Sorts by the number after the three-letter prefix, so COM2 comes before
                    // COM10, which plain string order would reverse. A name that is not three
                    // characters followed by digits makes int.Parse throw, and the catch then
                    // returns an empty array.
                    listPorts.Sort((s1, s2) =>
                        {
                            int n1 = int.Parse(s1.Remove(0, 3));
                            int n2 = int.Parse(s2.Remove(0, 3));
                            return n1.CompareTo(n2);
                        }
                    );
                }
                //возвращаем массив
                return listPorts.ToArray();
            }
            catch
            {
                // Any failure gives an empty list, so callers see no ports instead of an
                // exception.
                return new string[0];
            }
        }
        /// <summary>
        /// проверка значения баланса телефонного номера
        /// </summary>
        private void tbBalanceNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // popup1 is placed at this box before the null check.
            TextBox tb = sender as TextBox;
            popup1.PlacementTarget = tb;

            if (tb != null)
            {
                string s = tb.Text;
                // An empty box is an error: it is coloured, given a tooltip and added once to
                // _errorControls, which keeps the apply button disabled.
                if (string.IsNullOrEmpty(s))
                {
                    tb.Foreground = tb.BorderBrush = errorForeground;
                    tb.ToolTip = "Введите значение!";
                    if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                    EnableButtons();
                    return;
                }

                // пробуем распарсить
                ushort value;
                // ushort.TryParse accepts only 0 to 65535, so '70000', '-1' or '12a' are rejected,
                // and a rejected value never reaches _data.
                if (!ushort.TryParse(s, out value))
                {
                    tb.Foreground = tb.BorderBrush = errorForeground;
                    tb.ToolTip = "Введите корректное значение! (0 .. 65535)";
                    if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                    EnableButtons();
                    return;
                }
                // если параметры парсинга удовлетворительны
                tb.Foreground = normalForeground;
                tb.BorderBrush = normalBorder;
                tb.ToolTip = null;
                // The error entry is removed before the checks below, so they see the updated
                // error count.
                _errorControls.Remove(tb);

                _data.BalanceNumber = value;

                // Both checks run, and they apply the same rule to btApply.
                CheckForEnableApplyButton();
                EnableButtons();
            }
        }
        /// <summary>
        /// проверка длины коментариия к телефонному номера
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbBalanceNumberText_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                string s = tb.Text;
                // Up to 20 characters is valid and 21 or more is an error; empty text is accepted
                // and stored.
                if (s.Length > 20)
                {
                    tb.Foreground = tb.BorderBrush = errorForeground;
                    tb.ToolTip = "Длина номера не может быть больше 20 символов";
                    if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                    EnableButtons();
                    return;
                }
                // если параметры парсинга удовлетворительны
                tb.Foreground = normalForeground;
                tb.BorderBrush = normalBorder;
                tb.ToolTip = null;
                _errorControls.Remove(tb);

                // The text reaches _data only after it passes the length check.
                _data.SetBalanceNumberText(tb.Text);

                CheckForEnableApplyButton();
                EnableButtons();
            }
        }

        /// <summary>
        /// проверка значения баланса телефонного номера
        /// </summary>
        private void tbBalanceNumber2_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same checks as tbBalanceNumber_TextChanged, applied to the second balance number.
            TextBox tb = sender as TextBox;
            popup1.PlacementTarget = tb;

            if (tb != null)
            {
                string s = tb.Text;
                if (string.IsNullOrEmpty(s))
                {
                    tb.Foreground = tb.BorderBrush = errorForeground;
                    tb.ToolTip = "Введите значение!";
                    if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                    EnableButtons();
                    return;
                }

                // пробуем распарсить
                ushort value;
                if (!ushort.TryParse(s, out value))
                {
                    tb.Foreground = tb.BorderBrush = errorForeground;
                    tb.ToolTip = "Введите корректное значение! (0 .. 65535)";
                    if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                    EnableButtons();
                    return;
                }
                // если параметры парсинга удовлетворительны
                tb.Foreground = normalForeground;
                tb.BorderBrush = normalBorder;
                tb.ToolTip = null;
                _errorControls.Remove(tb);

                // The parsed value is stored in _data.BalanceNumber2.
                _data.BalanceNumber2 = value;

                CheckForEnableApplyButton();
                EnableButtons();
            }
        }
        /// <summary>
        /// проверка длины коментариия к телефонному номера
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbBalanceNumberText2_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                string s = tb.Text;
                // Same 20-character limit as the first comment field.
                if (s.Length > 20)
                {
                    tb.Foreground = tb.BorderBrush = errorForeground;
                    tb.ToolTip = "Длина номера не может быть больше 20 символов";
                    if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                    EnableButtons();
                    return;
                }
                // если параметры парсинга удовлетворительны
                tb.Foreground = normalForeground;
                tb.BorderBrush = normalBorder;
                tb.ToolTip = null;
                _errorControls.Remove(tb);

                _data.SetBalanceNumberText2(tb.Text);

                CheckForEnableApplyButton();
                EnableButtons();
            }
        }
        /// <summary>
        /// обработчик событий "падения" 
        /// выпадающего списка портов
        /// </summary>
        private void cbPorts_DropDown(object sender, EventArgs e)
        {
            // The list is rebuilt on each drop-down so newly attached ports appear. The Contains
            // check drops duplicates that the COMn cut-down can produce, and the selection is
            // reset to the first port.
            ComboBox cb = sender as ComboBox;
            // очистим его
            cb.Items.Clear();
            // перезаполним новыми портами
            foreach (string t in GetNamesOfPorts())
            {
                // если еще нет подобных портов
                if (!cb.Items.Contains(t))
                {
                    cb.Items.Add(t);
                }
            }
            // если есть порты
            if (cb.Items.Count > 0)
                // установим первый порт
                cb.SelectedIndex = 0;
        }


        /// <summary>
        /// Sends text changes of the phone combo box to the shared number validator.
        /// </summary>
        private void cbModemPhone_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbModemDescription_Validating(sender as Control);
        }

        /// <summary>
        /// Checks a phone number typed in a ComboBox and switches btUpdate, not btApply, on or off.
        /// </summary>
        private void tbModemDescription_Validating(Control tb)
        {
            ComboBox cb = tb as ComboBox;

            if (tb != null)
            {
                if (!string.IsNullOrEmpty(cb.Text))
                {
                    string num = cb.Text;
                    // Allows an optional leading plus followed only by digits, up to 20 characters
                    // in all: '+123456' passes, while '12-34' or a lone '+' fails.
                    Regex rg = new Regex("^\\+?[0-9]+$");
                    if (num.Length == 0 || num.Length > 20 || !rg.IsMatch(num))
                    {
                        tb.BorderBrush = errorForeground;
                        tb.Foreground = errorForeground;
                        tb.ToolTip = "Неправильный номер!";
                        if (!_errorControls.Contains(cb)) _errorControls.Add(cb);
                        // An invalid number disables reading from the modem.
                        btUpdate.IsEnabled = false;

                        return;
                    }// if
                    tb.Foreground = normalForeground;
                    tb.BorderBrush = normalBorder;
                    _errorControls.Remove(cb);
                    tb.ToolTip = null;
                    // After a valid number, CheckSendButton runs and reading is enabled only when
                    // no other control is in error.
                    CheckSendButton();
                    btUpdate.IsEnabled = _errorControls.Count > 0 ? false : true;
                }
                else
                {
                    // An empty number is an error in every mode except the 485 adjuster mode;
                    // there an empty box leaves the control and btUpdate as they were.
                    if (!_isAdjuster)
                    {
                        tb.BorderBrush = errorForeground;
                        tb.Foreground = errorForeground;
                        tb.ToolTip = "Неправильный номер!";
                        if (!_errorControls.Contains(cb)) _errorControls.Add(cb);
                        btUpdate.IsEnabled = false;
                    }
                }
            }
        }

        private void tbControlledStationID_Validating(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // The popup placement is set before the null check, as in the balance handlers.
            popup1.PlacementTarget = tb;
            if (tb == null) return;

            string s = tb.Text;
            if (string.IsNullOrEmpty(s))
            {
                tb.Foreground = tb.BorderBrush = errorForeground;
                tb.ToolTip = "Введите значение!";
                if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                EnableButtons();
                return;
            }

            // пробуем распарсить
            int value;
            // Accepts 1 to 251 inclusive: '1' and '251' pass, while '0', '252' and non-numeric
            // text fail.
            if (!int.TryParse(s, out value) || value < 1 || value >= 252)
            {
                tb.Foreground = tb.BorderBrush = errorForeground;
                tb.ToolTip = "Введите корректное значение! (1..251)";
                if (!_errorControls.Contains(tb)) _errorControls.Add(tb);
                EnableButtons();
                return;
            }

            // если параметры парсинга удовлетворительны
            tb.Foreground = normalForeground;
            tb.BorderBrush = normalBorder;
            tb.ToolTip = null;
            _errorControls.Remove(tb);

            // The text is parsed again here and is already known to be a valid int in range.
            _data.SetAdrLook(int.Parse(tb.Text));

            CheckForEnableApplyButton();
            EnableButtons();
        }

        #endregion

        /// <summary>
        /// Copies _data into ModemData, disables the window so no more input arrives, saves the
        /// configuration, then stops the workers one by one. Any exception is swallowed so closing
        /// goes ahead.
        /// </summary>
        private void Main_Closing(Object sender, CancelEventArgs e)
        {
            ModemData = _data;
            this.IsEnabled = false;
            try
            {
                WriteConfigFile();

                // если еще работает таймер бездействия
                if (inactionWorker.IsBusy)
                {
                    // After a read this worker is started while a CSD session is open. If it is
                    // still running here, a Disconnect exchange is shown once it has stopped.
                    inactionWorker.CancelAsync();
                    // в интересах корректного завершения потока ждем 
                    // его заверешения
                    while (!resetEvent.WaitOne(50))
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                    StatusWindow window = new StatusWindow(cbModemPhone.Text,
                        cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value,
                        ModemActions.Disconnect,
                        new AdjusterSettings(_isAdjuster, _isShowAll));
                    window.ShowDialog();
                }

                if (checkSMSWorker.IsBusy)
                {
                    // All three workers are waited for through the same resetEvent, one after
                    // another.
                    checkSMSWorker.CancelAsync();
                    // в интересах корректного завершения потока ждем 
                    // его заверешения
                    while (!resetEvent.WaitOne(50))
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                }

                if (stayConnectionWorker.IsBusy)
                {
                    stayConnectionWorker.CancelAsync();
                    // в интересах корректного завершения потока ждем 
                    // его заверешения
                    while (!resetEvent.WaitOne(50))
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                }
                // The server connection is closed last, after its keep-alive worker has stopped.
                server.Disconnect();
            }
            catch { }
        }

        private void cbDOOut2_Checked(object sender, RoutedEventArgs e)
        {
            // Copies the checkbox state into _data; the apply button then shows whether this
            // differs from ModemData.
            _data.SetCbDoOut2(cbDOOut2.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        private void cbDOOut1_Checked(object sender, RoutedEventArgs e)
        {
            // Same as the second output: the state goes into _data and the apply button is
            // rechecked.
            _data.SetCbDoOut1(cbDOOut1.IsChecked.Value);
            CheckForEnableApplyButton();
        }
    }
}
