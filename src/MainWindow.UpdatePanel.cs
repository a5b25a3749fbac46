/*
 * Fills the main window's controls from ModemData, and from _data in two places, after a read from
 * the modem or a local load. It picks which controls to fill, enable, disable or hide by range
 * checks on ModemData.VPoInt. Values 300–599 and 700–799 are handled as two families. The first
 * fills digital outputs, dial-in actions, GPRS/FTP, LAN and, for 500–599, second-SIM, analog and
 * relay sections. The second greys out output controls and builds its own connection-type list.
 * Values in neither range skip most branches, so those controls keep the state left by an earlier
 * call.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;


namespace MideNex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    { 
        /// <summary>
        /// Touches WPF controls directly, so it must run on the UI dispatcher thread. Every
        /// ComboBox or ListBox it fills is cleared first, so repeated calls do not pile up
        /// duplicate items. Several branches only enable or only disable a control, though, so the
        /// final IsEnabled state of those controls can depend on which VPoInt an earlier call saw.
        /// The only write back to ModemData is the SetProtocolType call in the protocol-type
        /// section.
        /// </summary>
        private void UpdatePanelElements(bool fromModem)
        {
            // управление заполнением элементов интерфейса
            // при установке fromModem поля tbAnal1-tbAnal4 заполняются без вызова обработчика изменения текста
            labelTimeRead.Content = ModemData.Hour + ":" + ModemData.Minutes + ":" + ModemData.Seconds + " " + ModemData.Day + "/" + ModemData.Month + "/20" + ModemData.Year;
            labelAdrInMem.Content = ModemData.AdrKeep;
            labelStatusMem.Content = ModemData.RamStat;
            if (ModemData.VPoInt >= 300 && ModemData.VPoInt < 600)
            {   // <- получение данных о накопителе
                // Clearing before adding keeps the list from growing on each refresh. The list
                // ends up holding exactly the CallStat entries in enumeration order.
                this.cbReasonRead.Items.Clear();
                foreach (var argument in ModemData.CallStat)
                {
                    this.cbReasonRead.Items.Add(argument);
                }
                // The placeholder guarantees at least one item, so the SelectedIndex = 0 below
                // always points at an existing entry instead of leaving the box with no selection.
                if (cbReasonRead.Items.Count == 0)
                { // в случае, если событий не найдено
                    cbReasonRead.Items.Add("Пусто");
                }
                this.cbReasonRead.SelectedIndex = 0;
            }
            else if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
            {  // модем не имеет выходов
                // Nothing in this method sets cbReasonRead back to enabled. After a 700–799
                // refresh it stays disabled until other code enables it.
                cbReasonRead.IsEnabled = false;
            }
            this.tbControlledStationID.Text = ModemData.GetAdrLook();
            // <- заполнение полей во вкладке Цифровые выходы
            if (ModemData.VPoInt >= 300 && ModemData.VPoInt < 600)
            {   // <- вывод состояния цифровых входов
                (this.labelDigOutputs.Content as Border).Child.SetValue(TextBlock.TextProperty, string.Empty);
                // The text is rebuilt by reading the TextBlock back and appending one entry plus a
                // newline on each pass. Three entries give three lines, each ending in a line
                // break. The first line in this block resets the text to empty, which keeps old
                // entries from surviving.
                foreach (var argument in ModemData.DigIn)
                {
                    (this.labelDigOutputs.Content as Border).Child.SetValue(TextBlock.TextProperty, (this.labelDigOutputs.Content as Border).Child.GetValue(TextBlock.TextProperty) + argument + Environment.NewLine);
                }
                this.cbDOOut1.IsChecked = ModemData.GetCbDoOut1();
                // Each slider is driven by a pair of flags. If both flags are false the slider
                // keeps its previous value. If both are true the second assignment wins, so the
                // value ends at 1.
                if (ModemData.GetRbDo101()) DigOn1_Slider.Value = 0;
                if (ModemData.GetRbDo110()) DigOn1_Slider.Value = 1;
                this.cbDOOut2.IsChecked = ModemData.GetCbDoOut2();
                if (ModemData.GetRbDo201()) DigOn2_Slider.Value = 0;
                if (ModemData.GetRbDo210()) DigOn2_Slider.Value = 1;
                // The three action strings are re-added on every call. SelectedItem is then set to
                // the getter's result, so the selection only shows if that result equals one of
                // these strings. Any other value leaves the box without a matching item.
                this.cbDO1_actions.Items.Clear();
                this.cbDO1_actions.Items.Add("Уставки и параметры");
                this.cbDO1_actions.Items.Add("Уставки и события");
                this.cbDO1_actions.Items.Add("Уставки и хронологию");
                this.cbDO1_actions.SelectedItem = ModemData.GetCbDo1Actions();
                this.cbDO2_actions.Items.Clear();
                this.cbDO2_actions.Items.Add("Уставки и параметры");
                this.cbDO2_actions.Items.Add("Уставки и события");
                this.cbDO2_actions.Items.Add("Уставки и хронологию");
                this.cbDO2_actions.SelectedItem = ModemData.GetCbDo2Actions();
                // True only for 411–499. For example 415 gives true and 505 gives false, so the
                // Modbus filter checkboxes are unusable on the 5xx line.
                bool cond_modbus = ModemData.VPoInt >= 411 && ModemData.VPoInt < 500;
                // Only ever enables the checkbox here. For 300–316 its enabled state is whatever
                // it was before this call, while its IsChecked is still refreshed on the next
                // line.
                if (ModemData.VPoInt >= 317)
                {
                    cbSwitchToModbus.IsEnabled = true;
                }
                this.cbSwitchToModbus.IsChecked = ModemData.GetSwitchToModbus();

                // The enabled state of both filter boxes simply follows cond_modbus. Their
                // IsChecked values are refreshed only when cond_modbus holds, so outside 411–499
                // they keep their previous check marks.
                this.cbFilterModbus.IsEnabled = cond_modbus;
                if (cond_modbus)
                {
                    cbFilterModbus.IsEnabled = true;
                }
                this.cbFilterModbusLan.IsEnabled = cond_modbus;
                if (cond_modbus)
                {
                    cbFilterModbusLan.IsEnabled = true;
                }
                if (cond_modbus)
                {
                    this.cbFilterModbus.IsChecked = ModemData.GetFilterMODBUS();
                    this.cbFilterModbusLan.IsChecked = ModemData.GetFilterMODBUS_LAN();
                }
                
                this.cbDO_Off.IsChecked = ModemData.GetCbDoOff();
                this.cbDO_On.IsChecked = ModemData.GetCbDoOn();
                this.tbAutoDial.Text = ModemData.GetTimeCall();
                this.cbTimerResponse.IsChecked = ModemData.GetTCall();
                // Same clear-then-add pattern as the output action lists. The selection only takes
                // when GetHCall returns one of these three strings.
                this.cbTimerActions.Items.Clear();
                this.cbTimerActions.Items.Add("Считать уставки и параметры");
                this.cbTimerActions.Items.Add("Считать уставки и события");
                this.cbTimerActions.Items.Add("Считать уставки и хронологию");
                this.cbTimerActions.SelectedItem = ModemData.GetHCall();
                this.tbPhoneAutoDialing.Text = ModemData.GetPhoneAutoDialing();
                // -> заполнение полей во вкладке Цифровые выходы
            }
            else if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
            {  // модем не имеет выходов
                ((gbDigOutputs.Children[0] as Border).Background) = Brushes.LightGray;
                // The 700–799 family has no outputs, so the whole output group and its sub-grids
                // are disabled rather than filled. This branch does not reload the digital-output
                // values, except the Modbus filter check state.
                gbDigOutputs.IsEnabled = false;
                DigOut1_Grid.IsEnabled = false;
                DigOut2_Grid.IsEnabled = false;
                DigOutRep_Grid.IsEnabled = false;
                TimerSets_Grid.IsEnabled = false;
                cbSwitchToModbus.IsEnabled = false;
                this.cbFilterModbus.IsChecked = ModemData.GetFilterMODBUS();
                cbFilterModbusLan.IsEnabled = false;
                tbPhoneAutoDialing.IsEnabled = false;
            }
            // -> получение данных о версии встроенного ВПО
            this.labelModemVPO.Content = ModemData.VPoInt >= 404 ? String.Format("{0} ({1})", ModemData.VPo, _data.GetCompatCode()) : ModemData.VPo;

            // <- получение данных о состоянии модема
            (this.labelInformation.Content as Border).Child.SetValue(TextBlock.TextProperty, string.Empty);
            // Same rebuild-by-appending pattern as the digital inputs. Each Status entry becomes
            // one line of the information text.
            foreach (var argument in ModemData.Status)
            {
                (this.labelInformation.Content as Border).Child.SetValue(TextBlock.TextProperty, (this.labelInformation.Content as Border).Child.GetValue(TextBlock.TextProperty) + argument + Environment.NewLine);
            }
            // -> получение данных о состоянии модема
            this.labelModemID.Content = ModemData.IdNum;
            tbSpeedWithModem.Text = ModemData.USpeed;
            // <- заполнение полей во вкладке GPRS/FTP
            if (ModemData.VPoInt >= 300 && ModemData.VPoInt < 600)
            {   // <- управление дискретными входами
                    // Each slider has four flags mapped to positions 0–3, checked in order No,
                    // Yes, Stop, Start. The last true flag wins: with Yes and Start both true, the
                    // slider ends at 3. With none true it keeps its prior position.
                    cbPhone1ON.IsChecked = ModemData.GetCbPhone1ON();
                    cbPhone1OFF.IsChecked = ModemData.GetCbPhone1OFF();
                    if (ModemData.GetRbP1101No()) InfoDig1_01_Slider_1.Value = 0;
                    if (ModemData.GetRbP1101Yes()) InfoDig1_01_Slider_1.Value = 1;
                    if (ModemData.GetRbP1101Stop()) InfoDig1_01_Slider_1.Value = 2;
                    if (ModemData.GetRbP1101Start()) InfoDig1_01_Slider_1.Value = 3;
                    if (ModemData.GetRbP1110No()) InfoDig1_10_Slider_1.Value = 0;
                    if (ModemData.GetRbP1110Yes()) InfoDig1_10_Slider_1.Value = 1;
                    if (ModemData.GetRbP1110Stop()) InfoDig1_10_Slider_1.Value = 2;
                    if (ModemData.GetRbP1110Start()) InfoDig1_10_Slider_1.Value = 3;
                    if (ModemData.GetRbP1201No()) InfoDig2_01_Slider_1.Value = 0;
                    if (ModemData.GetRbP1201Yes()) InfoDig2_01_Slider_1.Value = 1;
                    if (ModemData.GetRbP1201Stop()) InfoDig2_01_Slider_1.Value = 2;
                    if (ModemData.GetRbP1201Start()) InfoDig2_01_Slider_1.Value = 3;
                    if (ModemData.GetRbP1210No()) InfoDig2_10_Slider_1.Value = 0;
                    if (ModemData.GetRbP1210Yes()) InfoDig2_10_Slider_1.Value = 1;
                    if (ModemData.GetRbP1210Stop()) InfoDig2_10_Slider_1.Value = 2;
                    if (ModemData.GetRbP1210Start()) InfoDig2_10_Slider_1.Value = 3;
                    this.tbPhone1.Text = ModemData.GetPhone1();
                    cbPhone2ON.IsChecked = ModemData.GetCbPhone2ON();
                    cbPhone2OFF.IsChecked = ModemData.GetCbPhone2OFF();
                    // Second-phone block, identical in shape to the first. The *_Slider_2 controls
                    // take their positions from the P2 flag set and tbPhone2 from GetPhone2.
                    if (ModemData.GetRbP2101No()) InfoDig1_01_Slider_2.Value = 0;
                    if (ModemData.GetRbP2101Yes()) InfoDig1_01_Slider_2.Value = 1;
                    if (ModemData.GetRbP2101Stop()) InfoDig1_01_Slider_2.Value = 2;
                    if (ModemData.GetRbP2101Start()) InfoDig1_01_Slider_2.Value = 3;
                    if (ModemData.GetRbP2110No()) InfoDig1_10_Slider_2.Value = 0;
                    if (ModemData.GetRbP2110Yes()) InfoDig1_10_Slider_2.Value = 1;
                    if (ModemData.GetRbP2110Stop()) InfoDig1_10_Slider_2.Value = 2;
                    if (ModemData.GetRbP2110Start()) InfoDig1_10_Slider_2.Value = 3;
                    if (ModemData.GetRbP2201No()) InfoDig2_01_Slider_2.Value = 0;
                    if (ModemData.GetRbP2201Yes()) InfoDig2_01_Slider_2.Value = 1;
                    if (ModemData.GetRbP2201Stop()) InfoDig2_01_Slider_2.Value = 2;
                    if (ModemData.GetRbP2201Start()) InfoDig2_01_Slider_2.Value = 3;
                    if (ModemData.GetRbP2210No()) InfoDig2_10_Slider_2.Value = 0;
                    if (ModemData.GetRbP2210Yes()) InfoDig2_10_Slider_2.Value = 1;
                    if (ModemData.GetRbP2210Stop()) InfoDig2_10_Slider_2.Value = 2;
                    if (ModemData.GetRbP2210Start()) InfoDig2_10_Slider_2.Value = 3;
                    this.tbPhone2.Text = ModemData.GetPhone2();
                    // -> управление дискретными входами
                    // <- управление FTP клиентом
                    cbGPRSOut1.IsChecked = ModemData.GetCbGPRSOut1();
                    cbGPRSOut2.IsChecked = ModemData.GetCbGprsOut2();
                    cbGPRS_OFF.IsChecked = ModemData.GetCbGprsOff();
                    cbGPRS_ON.IsChecked = ModemData.GetCbGprsOn();
                    cbGPRS_SentByTimer.IsChecked = ModemData.GetCbGprsSentByTimer();
                    // Version gates nest here. At 311 or above the per-input session action boxes
                    // are enabled, and at 313 or above so are the period, port and connection-type
                    // fields. For example 312 enables SendIN1/2_actions but disables tbPortConnect
                    // and cbConnType.
                    if (ModemData.VPoInt >= 311)
                    {
                        SendIN1_actions.IsEnabled = true;
                        SendIN2_actions.IsEnabled = true;
                        labelSendIN1_actions.IsEnabled = true;
                        labelSendIN2_actions.IsEnabled = true;
                        if (ModemData.VPoInt >= 313)
                        {
                            tbPeriodCommandCheck.IsEnabled = true;
                            tbPortConnect.IsEnabled = true;
                            cbConnType.IsEnabled = true;
                            tbPortConnect.IsEnabled = true;
                            cbConnType.IsEnabled = true;
                        }
                        else
                        {
                            tbPeriodCommandCheck.IsEnabled = false;
                            tbPortConnect.IsEnabled = false;
                            cbConnType.IsEnabled = false;
                            tbPortConnect.IsEnabled = false;
                            cbConnType.IsEnabled = false;
                        }
                        this.SendIN1_actions.Items.Clear();
                        this.SendIN1_actions.Items.Add("Уставки и параметры");
                        this.SendIN1_actions.Items.Add("Уставки и события");
                        this.SendIN1_actions.Items.Add("Уставки и хронологию");
                        // The fourth option is offered only from 311 upward. Below that
                        // TimerRD_actions gets just two entries, so a stored third or fourth
                        // choice finds no match and nothing is selected.
                        this.SendIN1_actions.Items.Add("Cжатую хронологию");
                        this.SendIN1_actions.SelectedItem = ModemData.GetSendIn1Actions();
                        this.SendIN2_actions.Items.Clear();
                        this.SendIN2_actions.Items.Add("Уставки и параметры");
                        this.SendIN2_actions.Items.Add("Уставки и события");
                        this.SendIN2_actions.Items.Add("Уставки и хронологию");
                        this.SendIN2_actions.Items.Add("Cжатую хронологию");
                        this.SendIN2_actions.SelectedItem = ModemData.GetSendIn2Actions();
                        this.TimerRD_actions.Items.Clear();
                        this.TimerRD_actions.Items.Add("Уставки и параметры");
                        this.TimerRD_actions.Items.Add("Уставки и события");
                        this.TimerRD_actions.Items.Add("Уставки и хронологию");
                        this.TimerRD_actions.Items.Add("Cжатую хронологию");
                    }
                    else
                    {
                        this.TimerRD_actions.Items.Clear();
                        this.TimerRD_actions.Items.Add("Уставки и параметры");
                        this.TimerRD_actions.Items.Add("Уставки и события");
                        // выбор действий при сессиях по входам
                        SendIN1_actions.IsEnabled = false;
                        SendIN2_actions.IsEnabled = false;
                        labelSendIN1_actions.IsEnabled = false;
                        labelSendIN2_actions.IsEnabled = false;
                        // проверка состояния связи
                        labelPeriodCommandCheck.IsEnabled = true;
                        tbPeriodCommandCheck.IsEnabled = true;
                    }
                    // действия по сессии по таймеру
                    TimerRD_actions.IsEnabled = cbGPRS_SentByTimer.IsChecked.Value;
                    // Selection is set after the item list for this version is in place, since
                    // SelectedItem only binds to an item already in the list.
                    this.TimerRD_actions.SelectedItem = ModemData.GetTimerRdActions();

                    this.cbDO1_actions.SelectedItem = ModemData.GetCbDo1Actions();
                    // The FTP trigger sliders use the same two-flag rule as the output sliders.
                    // Both false keeps the old value, and both true ends at 1.
                    if (ModemData.GetRbGprs101()) FTPDigOn1_Slider.Value = 0;
                    if (ModemData.GetRbGprs110()) FTPDigOn1_Slider.Value = 1;
                    this.cbDOOut2.IsChecked = ModemData.GetCbDoOut2();
                    if (ModemData.GetRbGprs201()) FTPDigOn2_Slider.Value = 0;
                    if (ModemData.GetRbGprs210()) FTPDigOn2_Slider.Value = 1;
                    // The timer value goes in as text from GetGprsTmr. Tab 6, which holds these
                    // GPRS/FTP controls, is made visible at the end of this branch and collapsed
                    // for the 700–799 family.
                    tbGPRSPeriodAutoDial.Text = ModemData.GetGprsTmr();
                    ((tabControlMenu.Items[6] as TabItem).Visibility) = System.Windows.Visibility.Visible;
            }
            else if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
            {
                ((tabControlMenu.Items[6] as TabItem).Visibility) = System.Windows.Visibility.Collapsed;
            }
            // -> управление FTP клиентом
            this.tbGPRSLogin.Text = ModemData.GetGprsLogin();
            this.tbGPRSPassword.Text = ModemData.GetGprsPassword();
            this.tbGPRSEntryPoint.Text = ModemData.GetGprsEntryPoint();
            this.tbGPRSDNS.Text = ModemData.GetGprsDns();
            if (ModemData.VPoInt >= 300 && ModemData.VPoInt < 600)
            {
                // The FTP login and password are only refreshed in 300–599, while the FTP site
                // below is refreshed for all versions.
                this.tbFTPLogin.Text = ModemData.GetFtpLogin();
                this.tbFTPPassword.Text = ModemData.GetFtpPassword();
            }
            this.tbFTPSite.Text = ModemData.GetFtpSite();
            if (ModemData.VPoInt >= 300 && ModemData.VPoInt < 600)
            {
                // The station type is selected by index, so the getter's value must be a valid
                // position in the box's list. At exactly 305 the box shows the value but cannot be
                // changed.
                cbTypeOfStatation.SelectedIndex = ModemData.GetStationType();
                cbTypeOfStatation.IsEnabled = ModemData.VPoInt != 305;
                tbPeriodCommandCheck.Text = ModemData.GetPeriodCommandCheck();
            }
            else if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
            {
                cbTypeOfStatation.IsEnabled = false;
            }
            // The list contents and their order depend on the version. For 319 it has 6 entries
            // (unused, FTP, Torrevo, transparent MODBUS, MODBUS TCP client and server), for 402 it
            // has 4, and for 404–599 it has 9 with no FTP entry. That is why the selection below
            // goes by item text and not by index.
            if (ModemData.VPoInt >= 313 && ModemData.VPoInt < 600)
            {
                this.cbConnType.Items.Clear();
                this.cbConnType.Items.Add("GPRS не используется");
                // The FTP option exists only below 400. For 400 and above every later entry moves
                // up one position compared with the 3xx lists.
                if (ModemData.VPoInt < 400)
                {
                    this.cbConnType.Items.Add("FTP подключение");
                }
                this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол «Torrevo»");
                if (ModemData.VPoInt >= 318 && ModemData.VPoInt < 400)
                {
                    this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол прозрачный MODBUS");
                }
                if (ModemData.VPoInt >= 319 && ModemData.VPoInt < 400)
                {
                    this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол MODBUS OVER TCP");
                    this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол MODBUS OVER TCP");
                }
                if (ModemData.VPoInt >= 401 && ModemData.VPoInt < 404)
                {
                    this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол «Torrevo» (шифрование)");
                    this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол прозрачный MODBUS");
                }
                if (ModemData.VPoInt >= 404)
                {
                    this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол «Torrevo» (шифрование)");
                    this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол «Torrevo»");
                    this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол «Torrevo» (шифрование)");
                    this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол прозрачный MODBUS");
                    this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол прозрачный MODBUS");
                    this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол MODBUS OVER TCP");
                    this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол MODBUS OVER TCP");
                    // From 404 the PIN code and LAN type are filled here. The LAN type list gains
                    // a fourth entry from 413, and its selection is again matched by text.
                    tbPinCode.Text = ModemData.GetPinCode();
                    this.cbLanType.Items.Clear();
                    this.cbLanType.Items.Add("протокол «Torrevo»");
                    this.cbLanType.Items.Add("протокол прозрачный MODBUS");
                    this.cbLanType.Items.Add("протокол MODBUS OVER TCP");
                    if (ModemData.VPoInt >= 413)
                    {
                        this.cbLanType.Items.Add("LAN для связи с КСУ");
                    }
                    cbLanType.SelectedItem = ModemData.GetLanType();
                }
                else
                {
                    // For 313–403 the PIN and LAN-type controls are disabled. They are not
                    // re-enabled anywhere in this method.
                    tbPinCode.IsEnabled = false;
                    cbLanType.IsEnabled = false;
                }
                // Runs after the version-specific list is complete. A stored type that is absent
                // from this version's list leaves no item selected.
                this.cbConnType.SelectedItem = ModemData.GetConnType();
                this.tbPortConnect.Text = ModemData.GetPortConnect();
            }
            else if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
            {
                // The 700–799 family uses its own 11-entry list, which includes SSL variants and a
                // differently worded "unused" entry, so a stored value from the 3xx–5xx lists may
                // match nothing here.
                this.cbConnType.Items.Clear();
                this.cbConnType.Items.Add("не используется");
                this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол «Torrevo»");
                this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол «Torrevo» (шифрование)");
                this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол «Torrevo» (шифрование SSL)");
                this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол «Torrevo»");
                this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол «Torrevo» (шифрование)");
                this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол «Torrevo» (шифрование SSL)");
                this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол прозрачный MODBUS");
                this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол прозрачный MODBUS");
                this.cbConnType.Items.Add("Постоянное подключение/Клиент/протокол MODBUS TCP");
                this.cbConnType.Items.Add("Постоянное подключение/Сервер/протокол MODBUS TCP");
                this.cbConnType.SelectedItem = ModemData.GetConnType();
                this.tbPinCode.Text = ModemData.GetPinCode();
                this.cbLanType.IsEnabled = false;
                this.tbPortConnect.Text = ModemData.GetPortConnect();
            }
            // <- LAN
            if (ModemData.VPoInt >= 400 && ModemData.VPoInt < 600)
            {
                ((tabControlMenu.Items[7] as TabItem).Visibility) = System.Windows.Visibility.Visible;
                // The LAN tab and its fields are used only for 400–599. Any other value, including
                // the 700–799 family, collapses tab 7 without touching the field text.
                this.tbLanIpAddress.Text = ModemData.GetLanIp();
                this.tbLanMask.Text = ModemData.GetLanMask();
                this.tbLanPort.Text = ModemData.GetLanPort();
            }
            else
            {
                ((tabControlMenu.Items[7] as TabItem).Visibility) = System.Windows.Visibility.Collapsed;
            }
            if (ModemData.VPoInt >= 413 && ModemData.VPoInt < 600)
            {
                // The controller address and port are enabled and filled only from 413 up to 599.
                // Otherwise they are disabled and keep their previous text.
                tbLanIpAddressController.IsEnabled = true;
                tbLanPortController.IsEnabled = true;
                this.tbLanIpAddressController.Text = ModemData.GetLanIpController();
                this.tbLanPortController.Text = ModemData.GetLanPortController();
            }
            else
            {
                tbLanIpAddressController.IsEnabled = false;
                tbLanPortController.IsEnabled = false;
            }
            // -> LAN
            if (ModemData.VPoInt >= 401)
            {
                // The second DNS field applies to every version from 401 upward, so it is also
                // filled for the 700–799 family.
                this.tbGPRSDNS2.Text = ModemData.GetGprsDns2();
                this.tbGPRSDNS2.IsEnabled = true;
            }
            else
            {
                this.tbGPRSDNS2.IsEnabled = false;
            }
            // <- SIM2
            if (ModemData.VPoInt >= 405 && ModemData.VPoInt < 600)
            {
                // Any nonzero protocol type is reduced to 1 and written back to ModemData, so the
                // box only ever gets index 0 or 1. A stored 3, for example, becomes 1 in both
                // ModemData and the UI.
                int loc_ProtType = ModemData.GetProtocolType();
                if (loc_ProtType != 0)
                {
                    loc_ProtType = 1;
                    ModemData.SetProtocolType(loc_ProtType);
                }
                this.cbProtocolType.SelectedIndex = loc_ProtType;
            }
            else {
                // Outside 405–599 the protocol box is only disabled. Its selection is left as it
                // was.
                cbProtocolType.IsEnabled = false;
            }
            if (ModemData.VPoInt >= 500 && ModemData.VPoInt < 600)
            {
                // The FTP group is hidden in both arms of this check. The SIM2, analog and relay
                // groups are enabled, and their border backgrounds are switched to white to match.
                gbFTP.Visibility = System.Windows.Visibility.Hidden;
                gbServiceSIM2.IsEnabled = true;
                (gbServiceSIM2.Children[0] as Border).Background = Brushes.White;
                gbSIM2.IsEnabled = true;
                (gbSIM2.Children[0] as Border).Background = Brushes.White;
                gbAnal.IsEnabled = true;
                (gbAnal.Children[0] as Border).Background = Brushes.White;
                this.cbUseSim2.IsChecked = ModemData.GetUseSim2();
                this.cbUseAutoSims.IsChecked = ModemData.GetUseAutoSims();
                // Invariant-culture formatting keeps the number text from changing with the
                // system's regional settings.
                this.tbBalanceNumber2.Text = ModemData.BalanceNumber2.ToString(System.Globalization.CultureInfo.InvariantCulture);
                this.tbBalanceNumberText2.Text = ModemData.GetBalanceNumberText2();
                this.tbGPRSLogin2.Text = ModemData.GetGprsLogin2();
                this.tbGPRSPassword2.Text = ModemData.GetGprsPassword2();
                this.tbGPRSEntryPoint2.Text = ModemData.GetGprsEntryPoint2();
                this.tbGPRSDNS_SIM2.Text = ModemData.GetGprsDns_SIM2();
                this.tbGPRSDNS2_SIM2.Text = ModemData.GetGprsDns2_SIM2();

                if (fromModem)
                {
                    // The -= and += lines must stay paired. Dropping a += would leave later user
                    // edits unhandled, and an extra += would make the handler run twice per
                    // change.
                    this.tbAnal1.TextChanged -= this.tbAnal_TextChanged;
                    this.tbAnal2.TextChanged -= this.tbAnal_TextChanged;
                    this.tbAnal3.TextChanged -= this.tbAnal_TextChanged;
                    this.tbAnal4.TextChanged -= this.tbAnal_TextChanged;
                    this.tbAnal1.Text = ModemData.GetAnal(0);
                    this.tbAnal2.Text = ModemData.GetAnal(1);
                    this.tbAnal3.Text = ModemData.GetAnal(2);
                    this.tbAnal4.Text = ModemData.GetAnal(3);
                    this.tbAnal1.TextChanged += this.tbAnal_TextChanged;
                    this.tbAnal2.TextChanged += this.tbAnal_TextChanged;
                    this.tbAnal3.TextChanged += this.tbAnal_TextChanged;
                    this.tbAnal4.TextChanged += this.tbAnal_TextChanged;
                }
                else
                {
                    // Without detaching, tbAnal_TextChanged may run for each of these four
                    // assignments, so this path lets that handler react as if the values had been
                    // typed.
                    this.tbAnal1.Text = ModemData.GetAnal(0);
                    this.tbAnal2.Text = ModemData.GetAnal(1);
                    this.tbAnal3.Text = ModemData.GetAnal(2);
                    this.tbAnal4.Text = ModemData.GetAnal(3);
                }
                // Relay lists are rebuilt from the getters. SelectedIndex 0 picks the first entry,
                // or nothing if the getter yields no items.
                this.cbReleOut1.Items.Clear();
                foreach (var s in ModemData.GetReleOut1())
                {
                    this.cbReleOut1.Items.Add(s);
                }
                this.cbReleOut1.SelectedIndex = 0;
                this.cbReleOut2.Items.Clear();
                foreach (var s in ModemData.GetReleOut2())
                { this.cbReleOut2.Items.Add(s); }
                this.cbReleOut2.SelectedIndex = 0;
                
                gbRele.IsEnabled = true;
                (gbRele.Children[0] as Border).Background = Brushes.White;
            }
            else
            {
                // This arm covers every value outside 500–599, including the 700–799 family. It
                // greys out the SIM2, analog, relay and auto-SIM groups, and it disables the SIM1
                // balance, PUK, PIN and roaming fields too.
                gbFTP.Visibility = System.Windows.Visibility.Hidden;
                gbServiceSIM2.IsEnabled = false;
                (gbServiceSIM2.Children[0] as Border).Background = Brushes.LightGray;
                gbSIM2.IsEnabled = false;
                (gbSIM2.Children[0] as Border).Background = Brushes.LightGray;
                gbAnal.IsEnabled = false;
                (gbAnal.Children[0] as Border).Background = Brushes.LightGray;
                gbRele.IsEnabled = false;
                (gbRele.Children[0] as Border).Background = Brushes.LightGray;
                gbAutoSIM.IsEnabled = false;
                (gbAutoSIM.Children[0] as Border).Background = Brushes.LightGray;
                cbReleOut1.IsEnabled = false;
                cbReleOut2.IsEnabled = false;
                tbBalanceNumber.IsEnabled = false;
                tbBalanceNumberText.IsEnabled = false;
                tbPUKSIM1.IsEnabled = false; tbPINSIM1.IsEnabled = false;
                cbRoamingSIM1.IsEnabled = false;
            }
            // USSD
            if (ModemData.VPoInt >= 406 && ModemData.VPoInt < 600)
            {
                // Int16.MinValue acts as the "no balance" marker and shows "--- руб." in black.
                // Any other value shows in green only when above zero, so a balance of 0 shows in
                // dark red.
                var s_Balance = ModemData.Balance;
                if (s_Balance == Int16.MinValue)
                {
                    this.labelBalance.Content = "--- руб.";
                    this.labelBalance.Foreground = Brushes.Black;
                }
                else
                {
                    this.labelBalance.Content = s_Balance + " руб.";
                    this.labelBalance.Foreground = (s_Balance > 0) ? Brushes.DarkGreen : Brushes.DarkRed;
                }
                // The SIM1 balance number and text are refreshed only for 406–599. Below 406 only
                // the balance label is reset.
                this.tbBalanceNumber.Text = ModemData.BalanceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
                this.tbBalanceNumberText.Text = ModemData.GetBalanceNumberText();
            }
            else
            {
                this.labelBalance.Content = "--- руб.";
                this.labelBalance.Foreground = Brushes.Black;
            }
            // RS485
            if ((ModemData.VPoInt >= 412 && ModemData.VPoInt < 500) | ((ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)))
            {
                // The RS485 protocol box is active for 412–499 and for the 700–799 family. The
                // single | evaluates both sides, which does not change the result for these bool
                // comparisons.
                this.tbProtocol_SU.IsEnabled = true;
                this.tbProtocol_SU.SelectedIndex = ModemData.GetProtocol_SU();
            }
            else
            {
                this.tbProtocol_SU.IsEnabled = false;
            }
            // IMEI
            if (ModemData.VPoInt >= 413)
            {
                // The IMEI is shown from 413 upward, which also covers the 700–799 family. Lower
                // versions show "---".
                labelIMEI.Content = ModemData.GetIMEI();
            }
            else
            {
                labelIMEI.Content = "---";
            }
            // SIM2
            if (ModemData.VPoInt >= 500 && ModemData.VPoInt < 600)
            {
                // Роуминг SIM1
                this.cbRoamingSIM1.IsChecked = ModemData.GetRoamingSIM1();
                // Роуминг SIM2
                this.cbRoamingSIM2.IsChecked = ModemData.GetRoamingSIM2();
                // PUK1
                this.tbPUKSIM1.Text = ModemData.GetPUKSIM1();
                // PUK2
                this.tbPUKSIM2.Text = ModemData.GetPUKSIM2();
                // PIN1
                this.tbPINSIM1.Text = ModemData.GetPINSIM1();
                // PIN2
                this.tbPINSIM2.Text = ModemData.GetPINSIM2();
                // МПНСим1
                tbOwnPhone1.Text = ModemData.GetSIM1Number();
                // МПНСим2
                tbOwnPhone2.Text = ModemData.GetSIM2Number();
                // дополнительное сообщение о вводе PUK кода 
                int loc_PUKWhat = _data.Data[384] * 256 + _data.Data[385];
                // The two bytes form one big-endian number: byte 384 times 256 plus byte 385. With
                // bytes 0 and 3 the value is 3 and both bits are set, so the popup opens and ends
                // up anchored to tbPUKSIM2, because the second check runs last.
                if ((loc_PUKWhat & 1) > 0)
                {
                    popup2.IsOpen = true;
                    popup2.PlacementTarget = tbPUKSIM1;
                }
                if ((loc_PUKWhat & 2) > 0)
                {
                    popup2.IsOpen = true;
                    popup2.PlacementTarget = tbPUKSIM2;
                }
            }
            // МПНСим1 - для 700
            else if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
            {
                // МПНСим1
                tbOwnPhone1.Text = ModemData.GetSIM1Number();
            }
            // <- Белый список
            if (ModemData.VPoInt >= 510)
            {
                // The whitelist is enabled for every version from 510, including the 700–799
                // family. Up to five entries are read, and null entries are skipped, so the list
                // can hold fewer than five.
                this.gbWhitelist.IsEnabled = true;
                this.lbWhitelist.Items.Clear();
                String loc_str = "";
                for (int ind = 0; ind < 5; ind++)
                {
                    if ((loc_str = ModemData.GetWhitelist(ind)) != null) this.lbWhitelist.Items.Add(loc_str);
                }
            }
            else
            {
                this.gbWhitelist.IsEnabled = false;
            }
            // <- дополнительные функции для Регион-00
            if (ModemData.VPoInt >= 700 && ModemData.VPoInt < 800)
            {
                // The log level box and the logs button are used only by the 700–799 family.
                // Hidden, unlike Collapsed, keeps the button's layout space reserved for the other
                // versions.
                this.cbLevelLog.SelectedIndex = ModemData.GetLevelLog();
                this.cbLevelLog.IsEnabled = true;
                this.btLogs.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.cbLevelLog.IsEnabled = false;
                this.btLogs.Visibility = System.Windows.Visibility.Hidden;
            }
        }
    }
}
