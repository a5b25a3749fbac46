/*
 * Builds the whole main window in code rather than from markup. InitializeComponent creates a
 * toolbar of action buttons and a tab control whose eight pages come from the Build*Page methods.
 * Each of those methods assigns the control fields declared above as a side effect and then wraps
 * them in a page. The Stack, Fill and Page helpers turn mixed lists of controls and plain strings
 * into vertical stacks, and every string becomes a caption Label. The New* helpers create a
 * control and subscribe its handler in one step. All fields stay null until InitializeComponent
 * has run, so it must come before any code that touches them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MideNex
{

    public partial class MainWindow : Window
    {
        #region Элементы интерфейса
        /// <summary>
        /// Set to the window itself at the start of InitializeComponent, so it is null before that
        /// call.
        /// </summary>
        internal MainWindow Main;

        /// <summary>
        /// Toolbar buttons. btAcceptFirmware is created with Visibility.Hidden, which keeps its
        /// layout slot, unlike Collapsed, so the toolbar shows a gap where it sits.
        /// </summary>
        internal Button btUpdate, btApply, bt2B, _btFirmware, btAcceptFirmware, btDisconnect, btLogs;
        internal TabControl tabControlMenu;

        /// <summary>
        /// Connection mode toggles. Unlike the toggles made by NewToggleButton, these subscribe
        /// only Checked, not Unchecked.
        /// </summary>
        internal ToggleButton cbCSD, cb485, cbServer;
        internal Grid GridCSD;
        internal ComboBox cbModemPhone, cbPortsCSD;
        internal ToggleButton _is2G, cbDisconnect;
        internal Grid Grid485;
        internal ComboBox cbPorts485, cbBaudrate;
        internal Grid GridServer;
        internal ComboBox cbModemPhoneServer, cbPortsServer, cbOwnPhone;
        internal ToggleButton cbDialBSK, cbCheckFirmware;

        internal Grid tabPageSMS;
        internal ComboBox cbTemplate;
        internal Label countSym_Label;
        internal RichTextBox richSMSData;
        internal Button btSaveAsTemplate, btSend;
        internal Label richArrivedSMS;
        internal Button onClearArrivedSMS;

        /// <summary>
        /// Information page read-outs are created with no content. Only the labellabel* captions
        /// carry text from the start.
        /// </summary>
        internal Label labelTimeRead, labelAdrInMem, labellabelIMEI, labelIMEI, labelStatusMem;
        internal ComboBox cbReasonRead;
        internal Label labelModemID, labelModemVPO, labellabelBalance, labelBalance, labelInformation;

        /// <summary>
        /// Group grids are each filled by a single Fill call, which puts one Border holding a
        /// vertical stack inside them.
        /// </summary>
        internal Grid gbAnal;
        internal TextBox tbAnal1, tbAnal2, tbAnal3, tbAnal4;
        internal Grid gbDigOutputs;
        internal Label labelDigOutputs;
        internal Grid gbRele;
        internal ComboBox cbReleOut1, cbReleOut2;
        internal TextBox tbControlledStationID;
        internal ComboBox cbTypeOfStatation;
        internal TextBox tbSpeedWithModem;
        internal Label labeltbProtocol_SU;
        internal ComboBox tbProtocol_SU;
        internal ToggleButton cbFilterModbus;
        internal Label labelSwitchToModbus;
        internal ToggleButton cbSwitchToModbus;
        internal Label cbLevelLog_label;
        internal ComboBox cbLevelLog;
        internal Grid DigOut1_Grid;
        internal ToggleButton cbDOOut1;
        internal Label DigOn1_Label;
        internal Slider DigOn1_Slider;
        internal ComboBox cbDO1_actions;
        internal Grid DigOut2_Grid;
        internal ToggleButton cbDOOut2;
        internal Label DigOn2_Label;
        internal Slider DigOn2_Slider;
        internal ComboBox cbDO2_actions;
        internal Grid DigOutRep_Grid;
        internal ToggleButton cbDO_Off, cbDO_On;
        internal Grid TimerSets_Grid;
        internal ToggleButton cbTimerResponse;
        internal TextBox tbAutoDial;
        internal ComboBox cbTimerActions;
        internal TextBox tbPhoneAutoDialing;

        internal Label labelPinCode;
        internal TextBox tbPinCode;
        internal Label labelUSSD, label2USSD;
        internal TextBox tbBalanceNumber, tbBalanceNumberText, tbPUKSIM1, tbPINSIM1, tbOwnPhone1;
        internal ToggleButton cbRoamingSIM1;
        internal Grid gbServiceSIM2;
        internal TextBox tbBalanceNumber2, tbBalanceNumberText2, tbPUKSIM2, tbPINSIM2, tbOwnPhone2;
        internal ToggleButton cbRoamingSIM2;
        internal Grid gbAutoSIM;
        internal ToggleButton cbUseSim2, cbUseAutoSims;
        internal Grid gbWhitelist;
        internal ListBox lbWhitelist;
        internal TextBox tbWhitelistEdit;
        internal Button btAddWhitelist, btRemoveWhitelist;
        internal TextBox tbPhone1;
        internal ToggleButton cbPhone1ON, cbPhone1OFF;
        /// <summary>
        /// Alarm sliders for phone 1 each snap to 0..3. Each has a matching label placed right
        /// after it in the page stack.
        /// </summary>
        internal Slider InfoDig1_01_Slider_1, InfoDig2_01_Slider_1, InfoDig1_10_Slider_1, InfoDig2_10_Slider_1;
        internal Label InfoDig1_01_Label_1, InfoDig2_01_Label_1, InfoDig1_10_Label_1, InfoDig2_10_Label_1;
        internal TextBox tbPhone2;
        internal ToggleButton cbPhone2ON, cbPhone2OFF;
        internal Slider InfoDig1_01_Slider_2, InfoDig2_01_Slider_2, InfoDig1_10_Slider_2, InfoDig2_10_Slider_2;
        internal Label InfoDig1_01_Label_2, InfoDig2_01_Label_2, InfoDig1_10_Label_2, InfoDig2_10_Label_2;

        internal Label labelProtocolType;
        internal ComboBox cbProtocolType;
        internal Label labelDNS2;
        internal TextBox tbGPRSLogin, tbGPRSPassword, tbGPRSEntryPoint, tbGPRSDNS, tbGPRSDNS2;
        internal Grid gbSIM2;
        internal TextBox tbGPRSLogin2, tbGPRSPassword2, tbGPRSEntryPoint2, tbGPRSDNS_SIM2, tbGPRSDNS2_SIM2;
        internal Label labelAdrPort;
        internal TextBox tbFTPSite, tbPortConnect;
        internal Label labelConnType;
        internal ComboBox cbConnType;
        internal Grid gbFTP;
        internal ToggleButton cbGPRSOut1;
        internal Label FTPDigOn1_Label;
        internal Slider FTPDigOn1_Slider;
        internal Label labelSendIN1_actions;
        internal ComboBox SendIN1_actions;
        internal ToggleButton cbGPRS_OFF, cbGPRSOut2;
        internal Label FTPDigOn2_Label;
        internal Slider FTPDigOn2_Slider;
        internal Label labelSendIN2_actions;
        internal ComboBox SendIN2_actions;
        internal ToggleButton cbGPRS_ON, cbGPRS_SentByTimer;
        internal TextBox tbGPRSPeriodAutoDial;
        internal ComboBox TimerRD_actions;
        internal TextBox tbFTPLogin, tbFTPPassword;
        internal Label labelPeriodCommandCheck;
        internal TextBox tbPeriodCommandCheck;

        /// <summary>
        /// LAN settings use plain text boxes with no input filter, unlike the GPRS address fields.
        /// </summary>
        internal TextBox tbLanIpAddress, tbLanPort, tbLanMask;
        internal ToggleButton cbFilterModbusLan;
        internal Label labelLanType;
        internal ComboBox cbLanType;
        internal Label labelLanIpAddressController;
        internal TextBox tbLanIpAddressController;
        internal Label labelLanPortController;
        internal TextBox tbLanPortController;
        #endregion

        #region Построение интерфейса
        /// <summary>
        /// Creates every control and wires the window-level events; Content is replaced by rootGrid
        /// at the end. The toolbar is docked to the top and the tab control is added last, so
        /// DockPanel's default LastChildFill gives the tabs all remaining space; swapping the two
        /// Add calls would make the toolbar fill instead. The order of Items.Add fixes each page's
        /// index, so reordering pages changes the SelectedIndex values that
        /// tabControlMenu_SelectionChanged sees: 0 is Связь, 5 is SMS, 7 is LAN.
        /// </summary>
        public void InitializeComponent()
        {
            Main = this;
            Main.Closing += Main_Closing;
            Title = "MideNex";

            var rootGrid = new Grid();
            var about = new Label { Content = "О программе" };
            about.MouseDown += Grid_MouseDown;
            about.MouseEnter += Grid_MouseEnter;
            about.MouseLeave += Grid_MouseLeave;

            btUpdate = NewButton("Получить данные о модеме", btUpdate_Click);
            btApply = NewButton("Записать", btApply_Click);
            bt2B = NewButton("Считать журнал событий", bt2B_Click);
            _btFirmware = NewButton("Прошить модем", _btFirmware_Click);
            btAcceptFirmware = NewButton("Подтвердить прошивку", btAcceptFirmware_Click);
            btAcceptFirmware.Visibility = Visibility.Hidden;
            btDisconnect = NewButton("Отключиться", btDisconnect_Click);
            btLogs = NewButton("Считать логи", btLogs_Click);
            var help = NewButton("Справка", btnHelp_Click);
            help.Command = ApplicationCommands.Help;
            var toolbar = Stack(Orientation.Horizontal, btUpdate, btApply, bt2B, _btFirmware, btAcceptFirmware, btDisconnect, btLogs,
                                help, about);

            tabControlMenu = new TabControl();
            tabControlMenu.SelectionChanged += tabControlMenu_SelectionChanged;
            tabControlMenu.Items.Add(BuildConnectionPage());
            tabControlMenu.Items.Add(BuildInformationPage());
            tabControlMenu.Items.Add(BuildOutputsPage());
            tabControlMenu.Items.Add(BuildSimPage());
            tabControlMenu.Items.Add(BuildGprsPage());
            tabControlMenu.Items.Add(BuildSmsPage());
            tabControlMenu.Items.Add(BuildAlarmPage());
            tabControlMenu.Items.Add(BuildLanPage());

            var dock = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            dock.Children.Add(toolbar);
            dock.Children.Add(tabControlMenu);
            rootGrid.Children.Add(dock);

            Content = rootGrid;
        }

        /// <summary>
        /// Builds the connection tab with three mode toggles and one settings group per mode: CSD,
        /// RS-485 and server.
        /// </summary>
        private TabItem BuildConnectionPage()
        {
            // The three mode toggles share cbMode_Checked and get distinct Name values that tell
            // the senders apart. Only Checked is subscribed, so unchecking a mode raises nothing
            // here.
            cbCSD = new ToggleButton { Name = "cbCSD", Content = "CSD (вызов модема)" };
            cbCSD.Checked += cbMode_Checked;
            cb485 = new ToggleButton { Name = "cb485", Content = "RS-485" };
            cb485.Checked += cbMode_Checked;
            cbServer = new ToggleButton { Name = "cbServer", Content = "Через сервер" };
            cbServer.Checked += cbMode_Checked;

            cbModemPhone = new ComboBox { IsEditable = true };
            cbModemPhone.PreviewKeyDown += cbModemPhone_PreviewKeyDown;
            // ComboBox has no TextChanged event of its own. The editable template's inner TextBox
            // raises the bubbling TextBoxBase.TextChangedEvent, which AddHandler catches on the
            // combo box. The same handler also serves cbModemPhoneServer and cbOwnPhone, while key
            // and text-input handlers stay separate per box.
            cbModemPhone.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbModemPhone_TextChanged));
            cbModemPhone.PreviewTextInput += cbModemPhone_PreviewTextInput;
            // All three port boxes start with no items and share cbPorts_DropDown on
            // DropDownOpened.
            cbPortsCSD = new ComboBox();
            cbPortsCSD.DropDownOpened += cbPorts_DropDown;
            _is2G = new ToggleButton { Content = "Режим 2G" };
            cbDisconnect = new ToggleButton { Content = "Не разрывать соединение" };
            // Fill takes captions and controls in display order, so "Номер модема:" becomes a
            // Label directly above cbModemPhone.
            GridCSD = Fill(new Grid(), "Номер модема:", cbModemPhone, "Порт:", cbPortsCSD, _is2G, cbDisconnect);

            cbPorts485 = new ComboBox();
            cbPorts485.DropDownOpened += cbPorts_DropDown;
            // Eleven fixed rates from 300 to 115200 are bound as an int array. SelectedItem is
            // therefore a boxed int, not a string, and stays null until something is selected.
            cbBaudrate = new ComboBox { ItemsSource = new[] { 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200 } };
            Grid485 = Fill(new Grid(), "Порт:", cbPorts485, "Скорость:", cbBaudrate);

            cbModemPhoneServer = new ComboBox { IsEditable = true };
            cbModemPhoneServer.PreviewKeyDown += cbModemPhoneServer_PreviewKeyDown;
            cbModemPhoneServer.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbModemPhone_TextChanged));
            cbModemPhoneServer.PreviewTextInput += cbModemPhoneServer_PreviewTextInput;
            cbPortsServer = new ComboBox();
            cbPortsServer.DropDownOpened += cbPorts_DropDown;

            // This third editable phone box shares the text-changed handler of the two modem phone
            // boxes.
            cbOwnPhone = new ComboBox { IsEditable = true };
            cbOwnPhone.PreviewKeyDown += cbOwnPhone_PreviewKeyDown;
            cbOwnPhone.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbModemPhone_TextChanged));
            cbOwnPhone.PreviewTextInput += cbOwnPhone_PreviewTextInput;
            cbDialBSK = new ToggleButton { Content = "Голосовой вызов перед подключением" };
            cbCheckFirmware = new ToggleButton { Content = "Проверять прошивку" };
            GridServer = Fill(new Grid(), "Номер модема:", cbModemPhoneServer, "Порт:", cbPortsServer,
                              "Телефон клиента:", cbOwnPhone, cbDialBSK, cbCheckFirmware);

            // All three mode groups are placed on the page together; nothing here hides any of
            // them.
            return Page("Связь", cbCSD, cb485, cbServer, GridCSD, Grid485, GridServer);
        }

        private TabItem BuildSmsPage()
        {
            // For this editable box, SelectionChanged covers picking from the list and the routed
            // TextChanged covers typing. Picking an item also rewrites the text, so both can fire
            // for one pick.
            cbTemplate = new ComboBox { IsEditable = true };
            cbTemplate.SelectionChanged += cbTemplate_SelectionChanged;
            cbTemplate.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbTemplate_TextChanged));
            cbTemplate.PreviewKeyDown += cbTemplate_PreviewKeyDown;
            countSym_Label = new Label();
            richSMSData = new RichTextBox();
            richSMSData.TextChanged += richSMSData_TextChanged;
            btSaveAsTemplate = NewButton("Сохранить как шаблон", btSaveAsTemplate_Click);
            btSend = NewButton("Отправить SMS", btSend_Click);
            // Despite its name, richArrivedSMS is a Label. Its text lives in the TextBlock reached
            // through Content, a Border, and then Border.Child.
            richArrivedSMS = NewTextLabel();
            onClearArrivedSMS = NewButton("Очистить", onClearArrivedSMS_Click);

            // The SMS controls go into a plain Grid via Fill instead of Page, so this tab gets no
            // ScrollViewer, unlike the other seven.
            tabPageSMS = Fill(new Grid(), "Шаблон:", cbTemplate, "Символов:", countSym_Label, richSMSData, btSaveAsTemplate, btSend,
                              "Входящие SMS:", richArrivedSMS, onClearArrivedSMS);
            return new TabItem { Header = "SMS", Content = tabPageSMS };
        }

        private TabItem BuildInformationPage()
        {
            labelTimeRead = new Label();
            labelAdrInMem = new Label();
            // The IMEI and balance captions are fields because string captions become anonymous
            // Labels that no code can reach later. The other captions on this page are plain
            // strings.
            labellabelIMEI = new Label { Content = "IMEI:" };
            labelIMEI = new Label();
            labelStatusMem = new Label();
            cbReasonRead = new ComboBox();
            labelModemID = new Label();
            labelModemVPO = new Label();
            labellabelBalance = new Label { Content = "Баланс:" };
            labelBalance = new Label();
            // The modem state text wraps through the TextBlock inside NewTextLabel.
            labelInformation = NewTextLabel();

            return Page("Информация", "Время считывания:", labelTimeRead, "Адрес в памяти:", labelAdrInMem, labellabelIMEI, labelIMEI,
                        "Состояние памяти:", labelStatusMem, "Причина вызова:", cbReasonRead, "ID модема:", labelModemID,
                        "Версия ВПО:", labelModemVPO, labellabelBalance, labelBalance, "Состояние модема:", labelInformation);
        }

        private TabItem BuildOutputsPage()
        {
            // The four analog boxes share tbAnal_TextChanged. Tag carries the index 0..3, the only
            // value set here that tells them apart.
            tbAnal1 = NewTextBox(tbAnal_TextChanged);
            tbAnal1.Tag = 0;
            tbAnal2 = NewTextBox(tbAnal_TextChanged);
            tbAnal2.Tag = 1;
            tbAnal3 = NewTextBox(tbAnal_TextChanged);
            tbAnal3.Tag = 2;
            tbAnal4 = NewTextBox(tbAnal_TextChanged);
            tbAnal4.Tag = 3;
            // The first string becomes a heading Label above the four boxes, which have no
            // captions of their own.
            gbAnal = Fill(new Grid(), "Аналоговые входы (5,0…35,0)", tbAnal1, tbAnal2, tbAnal3, tbAnal4);

            labelDigOutputs = NewTextLabel();
            gbDigOutputs = Fill(new Grid(), "Состояние цифровых входов:", labelDigOutputs);

            cbReleOut1 = NewComboBox(сbReleOut1_SelectionChanged);
            cbReleOut2 = NewComboBox(сbReleOut2_SelectionChanged);
            gbRele = Fill(new Grid(), "Реле", "Реле 1:", cbReleOut1, "Реле 2:", cbReleOut2);

            // The handler passed here is subscribed to TextChanged, so it runs on every edit of
            // the box rather than on focus loss.
            tbControlledStationID = NewTextBox(tbControlledStationID_Validating);
            // The eight items are boxed ints 0..7 added in order, so for these boxes SelectedIndex
            // equals the selected value. Both start empty: index -1, item null.
            cbTypeOfStatation = NewComboBox(cbTypeOfStatation_SelectionChanged, 0, 1, 2, 3, 4, 5, 6, 7);
            tbSpeedWithModem = NewTextBox(tbSpeedWithModem_TextChanged);
            labeltbProtocol_SU = new Label { Content = "Протокол СУ (RS-485):" };
            tbProtocol_SU = NewComboBox(tbProtocol_SU_SelectionChanged, 0, 1, 2, 3, 4, 5, 6, 7);
            cbFilterModbus = NewToggleButton("Фильтр MODBUS", cbFilterModbus_Checked);
            labelSwitchToModbus = new Label { Content = "Переключение в MODBUS:" };
            cbSwitchToModbus = NewToggleButton("Переключаться в MODBUS", cbSwitchToModbus_Checked);
            cbLevelLog_label = new Label { Content = "Уровень логирования:" };
            cbLevelLog = NewComboBox(cbLevelLog_SelectionChanged, 0, 1, 2, 3, 4, 5, 6, 7);

            cbDOOut1 = NewToggleButton("Цифровой выход 1", cbDOOut1_Checked);
            DigOn1_Label = new Label { Content = "Замыкание (из 0 в 1)" };
            // With Maximum 1 and the default Minimum 0, snapping at tick 1 leaves two positions, 0
            // and 1.
            DigOn1_Slider = NewSlider(DigOn1_Slider_ValueChanged, 1);
            cbDO1_actions = NewComboBox(cbDO1_actions_SelectionChanged);
            DigOut1_Grid = Fill(new Grid(), cbDOOut1, DigOn1_Label, DigOn1_Slider, "Действия для цифрового входа 1:", cbDO1_actions);

            cbDOOut2 = NewToggleButton("Цифровой выход 2", cbDOOut2_Checked);
            DigOn2_Label = new Label { Content = "Замыкание (из 0 в 1)" };
            DigOn2_Slider = NewSlider(DigOn2_Slider_ValueChanged, 1);
            cbDO2_actions = NewComboBox(cbDO2_actions_SelectionChanged);
            DigOut2_Grid = Fill(new Grid(), cbDOOut2, DigOn2_Label, DigOn2_Slider, "Действия для цифрового входа 2:", cbDO2_actions);

            // cbDO_Off and cbDO_On are independent toggles, so both can be on at once.
            cbDO_Off = NewToggleButton("Слежение за состоянием цифровых входов", cbDO_Off_Checked);
            cbDO_On = NewToggleButton("Автонабор по состоянию цифровых входов", cbDO_On_Checked);
            DigOutRep_Grid = Fill(new Grid(), cbDO_Off, cbDO_On);

            cbTimerResponse = NewToggleButton("Завершать разговор по таймеру", cbTimerResponse_Checked);
            tbAutoDial = NewTextBox(tbAutoDial_TextChanged);
            cbTimerActions = NewComboBox(cbTimerActions_SelectionChanged);
            // The timer and auto-dial phone boxes are plain TextBoxes without a PreviewTextInput
            // filter.
            tbPhoneAutoDialing = NewTextBox(tbPhoneAutoDialing_TextChanged);
            TimerSets_Grid = Fill(new Grid(), cbTimerResponse, "Время до завершения разговора:", tbAutoDial,
                                  "Действия по завершению разговора:", cbTimerActions, "Номер для автонабора:", tbPhoneAutoDialing);

            // The argument order is the top-to-bottom order on screen. Group grids nest their own
            // stacks inside this page's stack.
            return Page("Входы/выходы", gbAnal, gbDigOutputs, gbRele, "Адрес станции (1..251):", tbControlledStationID,
                        "Тип станции:", cbTypeOfStatation, "Скорость обмена с модемом:", tbSpeedWithModem,
                        labeltbProtocol_SU, tbProtocol_SU, cbFilterModbus, labelSwitchToModbus, cbSwitchToModbus,
                        cbLevelLog_label, cbLevelLog, DigOut1_Grid, DigOut2_Grid, DigOutRep_Grid, TimerSets_Grid);
        }

        private TabItem BuildSimPage()
        {
            labelPinCode = new Label { Content = "PIN-код:" };
            tbPinCode = NewTextBox(tbPinCode_TextChanged);
            labelUSSD = new Label { Content = "Номер запроса баланса:" };
            label2USSD = new Label { Content = "USSD-команда баланса:" };
            tbBalanceNumber = NewTextBox(tbBalanceNumber_TextChanged);
            tbBalanceNumberText = NewTextBox(tbBalanceNumberText_TextChanged);
            // Both USSD command boxes add tbUSSD_PreviewTextInput on top of TextChanged.
            // PreviewTextInput runs before typed text reaches the box, so this handler sees each
            // entry first.
            tbBalanceNumberText.PreviewTextInput += tbUSSD_PreviewTextInput;
            tbPUKSIM1 = NewTextBox(tbPUKSIM1_TextChanged);
            tbPINSIM1 = NewTextBox(tbPINSIM1_TextChanged);
            tbOwnPhone1 = NewTextBox(tbOwnPhone1_TextChanged);
            cbRoamingSIM1 = NewToggleButton("Роуминг SIM1", cbRoamingSIM1_Checked);

            tbBalanceNumber2 = NewTextBox(tbBalanceNumber2_TextChanged);
            tbBalanceNumberText2 = NewTextBox(tbBalanceNumberText2_TextChanged);
            tbBalanceNumberText2.PreviewTextInput += tbUSSD_PreviewTextInput;
            tbPUKSIM2 = NewTextBox(tbPUKSIM2_TextChanged);
            tbPINSIM2 = NewTextBox(tbPINSIM2_TextChanged);
            tbOwnPhone2 = NewTextBox(tbOwnPhone2_TextChanged);
            cbRoamingSIM2 = NewToggleButton("Роуминг SIM2", cbRoamingSIM2_Checked);
            // The SIM2 fields sit under a heading inside gbServiceSIM2, while the SIM1 fields sit
            // directly on the page.
            gbServiceSIM2 = Fill(new Grid(), "SIM2", "Номер запроса баланса:", tbBalanceNumber2, "USSD-команда баланса:", tbBalanceNumberText2,
                                 "PUK SIM2:", tbPUKSIM2, "PIN SIM2:", tbPINSIM2, "Номер SIM2:", tbOwnPhone2, cbRoamingSIM2);

            cbUseSim2 = NewToggleButton("Использовать SIM2", cbUseSim2_Checked);
            cbUseAutoSims = NewToggleButton("Автовыбор SIM-карты", cbUseAutoSims_Checked);
            gbAutoSIM = Fill(new Grid(), cbUseSim2, cbUseAutoSims);

            // The ListBox itself subscribes no event here; adding and removing entries go through
            // the two buttons next to the edit box.
            lbWhitelist = new ListBox();
            tbWhitelistEdit = NewTextBox(tbWhitelistEdit_TextChanged);
            btAddWhitelist = NewButton("Добавить", btAddWhitelist_Click);
            btRemoveWhitelist = NewButton("Удалить", btRemoveWhitelist_Click);
            gbWhitelist = Fill(new Grid(), "Белый список", lbWhitelist, tbWhitelistEdit, btAddWhitelist, btRemoveWhitelist);

            return Page("SIM", labelPinCode, tbPinCode, labelUSSD, tbBalanceNumber, label2USSD, tbBalanceNumberText,
                        "PUK SIM1:", tbPUKSIM1, "PIN SIM1:", tbPINSIM1, "Номер SIM1:", tbOwnPhone1, cbRoamingSIM1, gbServiceSIM2, gbAutoSIM, gbWhitelist);
        }

        private TabItem BuildAlarmPage()
        {
            // The phone 1 and phone 2 blocks are built identically. Each slider has four
            // positions, 0..3, and each label starts as "Не сообщать" while the slider starts at
            // 0.
            tbPhone1 = NewTextBox(tbPhone1_TextChanged);
            cbPhone1ON = NewToggleButton("Сигнализировать о замыкании", cbPhone1ON_Checked);
            cbPhone1OFF = NewToggleButton("Сигнализировать о размыкании", cbPhone1OFF_Checked);
            InfoDig1_01_Slider_1 = NewSlider(InfoDig1_01_Slider_1_ValueChanged, 3);
            InfoDig1_01_Label_1 = new Label { Content = "Не сообщать" };
            InfoDig2_01_Slider_1 = NewSlider(InfoDig2_01_Slider_1_ValueChanged, 3);
            InfoDig2_01_Label_1 = new Label { Content = "Не сообщать" };
            InfoDig1_10_Slider_1 = NewSlider(InfoDig1_10_Slider_1_ValueChanged, 3);
            InfoDig1_10_Label_1 = new Label { Content = "Не сообщать" };
            InfoDig2_10_Slider_1 = NewSlider(InfoDig2_10_Slider_1_ValueChanged, 3);
            InfoDig2_10_Label_1 = new Label { Content = "Не сообщать" };

            tbPhone2 = NewTextBox(tbPhone2_TextChanged);
            cbPhone2ON = NewToggleButton("Сигнализировать о замыкании", cbPhone2ON_Checked);
            cbPhone2OFF = NewToggleButton("Сигнализировать о размыкании", cbPhone2OFF_Checked);
            InfoDig1_01_Slider_2 = NewSlider(InfoDig1_01_Slider_2_ValueChanged, 3);
            InfoDig1_01_Label_2 = new Label { Content = "Не сообщать" };
            InfoDig2_01_Slider_2 = NewSlider(InfoDig2_01_Slider_2_ValueChanged, 3);
            InfoDig2_01_Label_2 = new Label { Content = "Не сообщать" };
            InfoDig1_10_Slider_2 = NewSlider(InfoDig1_10_Slider_2_ValueChanged, 3);
            InfoDig1_10_Label_2 = new Label { Content = "Не сообщать" };
            InfoDig2_10_Slider_2 = NewSlider(InfoDig2_10_Slider_2_ValueChanged, 3);
            InfoDig2_10_Label_2 = new Label { Content = "Не сообщать" };

            // Sliders and labels alternate in the stack, so each label shows directly below its
            // slider.
            return Page("Оповещение", "Номер телефона 1:", tbPhone1, cbPhone1ON, cbPhone1OFF,
                        InfoDig1_01_Slider_1, InfoDig1_01_Label_1, InfoDig2_01_Slider_1, InfoDig2_01_Label_1,
                        InfoDig1_10_Slider_1, InfoDig1_10_Label_1, InfoDig2_10_Slider_1, InfoDig2_10_Label_1,
                        "Номер телефона 2:", tbPhone2, cbPhone2ON, cbPhone2OFF,
                        InfoDig1_01_Slider_2, InfoDig1_01_Label_2, InfoDig2_01_Slider_2, InfoDig2_01_Label_2,
                        InfoDig1_10_Slider_2, InfoDig1_10_Label_2, InfoDig2_10_Slider_2, InfoDig2_10_Label_2);
        }

        private TabItem BuildGprsPage()
        {
            labelProtocolType = new Label { Content = "Тип протокола:" };
            // Two integer items, 0 and 1, in that order, so SelectedIndex equals the value.
            cbProtocolType = NewComboBox(cbProtocolType_SelectionChanged, 0, 1);
            labelDNS2 = new Label { Content = "DNS 2:" };
            // NewLatinTextBox adds tbLatin_PreviewTextInput to each GPRS login, password, access
            // point, DNS and FTP field. The numeric port and period boxes use plain NewTextBox
            // instead.
            tbGPRSLogin = NewLatinTextBox(tbGPRSLogin_TextChanged);
            tbGPRSPassword = NewLatinTextBox(tbGPRSPassword_TextChanged);
            tbGPRSEntryPoint = NewLatinTextBox(tbGPRSEntryPoint_TextChanged);
            tbGPRSDNS = NewLatinTextBox(tbGPRSDNS_TextChanged);
            tbGPRSDNS2 = NewLatinTextBox(tbGPRSDNS2_TextChanged);

            tbGPRSLogin2 = NewLatinTextBox(tbGPRSLogin2_TextChanged);
            tbGPRSPassword2 = NewLatinTextBox(tbGPRSPassword2_TextChanged);
            tbGPRSEntryPoint2 = NewLatinTextBox(tbGPRSEntryPoint2_TextChanged);
            tbGPRSDNS_SIM2 = NewLatinTextBox(tbGPRSDNS_SIM2_TextChanged);
            tbGPRSDNS2_SIM2 = NewLatinTextBox(tbGPRSDNS2_SIM2_TextChanged);
            gbSIM2 = Fill(new Grid(), "SIM2", "Логин:", tbGPRSLogin2, "Пароль:", tbGPRSPassword2, "Точка входа:", tbGPRSEntryPoint2,
                          "DNS:", tbGPRSDNS_SIM2, "DNS 2:", tbGPRSDNS2_SIM2);

            labelAdrPort = new Label { Content = "Адрес и порт сервера:" };
            tbFTPSite = NewLatinTextBox(tbFTPSite_TextChanged);
            tbPortConnect = NewTextBox(tbPortConnect_TextChanged);
            labelConnType = new Label { Content = "Тип подключения:" };
            // cbConnType starts with no items and subscribes DropDownOpened and DropDownClosed
            // besides SelectionChanged.
            cbConnType = NewComboBox(cbConnType_SelectionChanged);
            cbConnType.DropDownOpened += cbConnType_DropDown;
            cbConnType.DropDownClosed += cbConnType_DropDownClosed;

            cbGPRSOut1 = NewToggleButton("Первичный статус цифрового выхода 1", cbGPRSOut1_Checked);
            FTPDigOn1_Label = new Label { Content = "Замыкание (из 0 в 1)" };
            // Two positions, 0 and 1, as with FTPDigOn1_Slider.
            FTPDigOn1_Slider = NewSlider(FTPDigOn1_Slider_ValueChanged, 1);
            labelSendIN1_actions = new Label { Content = "Действия по входу 1:" };
            SendIN1_actions = NewComboBox(SendIN1_actions_SelectionChanged);
            cbGPRS_OFF = NewToggleButton("Действия на ВЫКЛЮЧЕНИЕ цифрового выхода", cbGPRS_OFF_Checked);
            cbGPRSOut2 = NewToggleButton("Первичный статус цифрового выхода 2", cbGPRSOut2_Checked);
            FTPDigOn2_Label = new Label { Content = "Замыкание (из 0 в 1)" };
            FTPDigOn2_Slider = NewSlider(FTPDigOn2_Slider_ValueChanged, 1);
            labelSendIN2_actions = new Label { Content = "Действия по входу 2:" };
            SendIN2_actions = NewComboBox(SendIN2_actions_SelectionChanged);
            cbGPRS_ON = NewToggleButton("Действия на ВКЛЮЧЕНИЕ цифрового выхода", cbGPRS_ON_Checked);
            cbGPRS_SentByTimer = NewToggleButton("Отправлять телеметрию по таймеру", cbGPRS_SentByTimer_Checked);
            tbGPRSPeriodAutoDial = NewTextBox(tbGPRSPeriodAutoDial_TextChanged);
            TimerRD_actions = NewComboBox(TimerRD_actions_SelectionChanged);
            tbFTPLogin = NewLatinTextBox(tbFTPLogin_TextChanged);
            tbFTPPassword = NewLatinTextBox(tbFTPPassword_TextChanged);
            labelPeriodCommandCheck = new Label { Content = "Период проверки состояния связи:" };
            tbPeriodCommandCheck = NewTextBox(tbPeriodCommandCheck_TextChanged);
            // The FTP login and password are grouped, but the server address and port fields above
            // stay on the page itself.
            gbFTP = Fill(new Grid(), "FTP", "Логин FTP:", tbFTPLogin, "Пароль FTP:", tbFTPPassword);

            // tbFTPSite and tbPortConnect share labelAdrPort, which sits above both, as their only
            // caption.
            return Page("GPRS", labelProtocolType, cbProtocolType, "Логин:", tbGPRSLogin, "Пароль:", tbGPRSPassword,
                        "Точка входа:", tbGPRSEntryPoint, "DNS:", tbGPRSDNS, labelDNS2, tbGPRSDNS2, gbSIM2,
                        labelAdrPort, tbFTPSite, tbPortConnect, labelConnType, cbConnType,
                        cbGPRSOut1, FTPDigOn1_Label, FTPDigOn1_Slider, labelSendIN1_actions, SendIN1_actions,
                        cbGPRS_OFF, cbGPRSOut2, FTPDigOn2_Label, FTPDigOn2_Slider, labelSendIN2_actions, SendIN2_actions,
                        cbGPRS_ON, cbGPRS_SentByTimer, "Период отправки телеметрии:", tbGPRSPeriodAutoDial,
                        "Действия по сессии по таймеру:", TimerRD_actions, gbFTP, labelPeriodCommandCheck, tbPeriodCommandCheck);
        }

        private TabItem BuildLanPage()
        {
            // The LAN fields use plain NewTextBox with no Latin filter, unlike the GPRS address
            // fields.
            tbLanIpAddress = NewTextBox(tbLanIpAddress_TextChanged);
            tbLanPort = NewTextBox(tbLanPort_TextChanged);
            tbLanMask = NewTextBox(tbLanMask_TextChanged);
            cbFilterModbusLan = NewToggleButton("Фильтр MODBUS (LAN)", cbFilterModbusLan_Checked);
            labelLanType = new Label { Content = "Протокол LAN:" };
            cbLanType = NewComboBox(cbLanType_SelectionChanged);
            labelLanIpAddressController = new Label { Content = "IP адрес для ПО:" };
            tbLanIpAddressController = NewTextBox(tbLanIpAddressController_TextChanged);
            labelLanPortController = new Label { Content = "Порт для ПО:" };
            tbLanPortController = NewTextBox(tbLanPortController_TextChanged);

            return Page("LAN", "IP адрес:", tbLanIpAddress, "Порт для станции:", tbLanPort, "Маска сети:", tbLanMask, cbFilterModbusLan,
                        labelLanType, cbLanType, labelLanIpAddressController, tbLanIpAddressController, labelLanPortController, tbLanPortController);
        }
        #endregion

        #region Вспомогательные методы построения
        // Строка среди дочерних элементов становится подписью (Label)
        private static StackPanel Stack(Orientation orientation, params object[] children)
        {
            // Any child that is not a UIElement, such as a string, becomes the Content of a new
            // Label; a null child yields an empty Label. WPF allows one logical parent per
            // element, so passing a control already placed in another panel makes Children.Add
            // throw InvalidOperationException. Each control must therefore go into exactly one
            // Stack call.
            var panel = new StackPanel { Orientation = orientation };
            foreach (var child in children)
                panel.Children.Add(child as UIElement ?? new Label { Content = child });
            return panel;
        }

        private static Grid Fill(Grid grid, params object[] children)
        {
            // The grid has no rows or columns defined, so a second Fill on the same grid would
            // overlay its Border on the first in the single cell.
            grid.Children.Add(new Border { Child = Stack(Orientation.Vertical, children) });
            return grid;
        }

        private static TabItem Page(string header, params object[] children)
        {
            // The ScrollViewer lets tall pages scroll vertically; without it, the lower controls
            // of long pages would be clipped at the window edge.
            return new TabItem { Header = header, Content = new ScrollViewer { Content = Stack(Orientation.Vertical, children) } };
        }

        // Текстовое поле вида Label -> Border -> TextBlock
        private static Label NewTextLabel()
        {
            // A wrapping TextBlock is used because a string set directly as Label.Content is shown
            // on one line. To set text, cast Content to Border and Border.Child to TextBlock.
            return new Label { Content = new Border { Child = new TextBlock { TextWrapping = TextWrapping.Wrap } } };
        }

        private static Button NewButton(string caption, RoutedEventHandler click)
        {
            // The returned button already has its Click handler, so callers only need to place it.
            var button = new Button { Content = caption };
            button.Click += click;
            return button;
        }

        private static TextBox NewTextBox(TextChangedEventHandler textChanged)
        {
            var textBox = new TextBox();
            // The handler is attached to an empty box, so it first runs on the first change and
            // not for the initial empty text.
            textBox.TextChanged += textChanged;
            return textBox;
        }

        private TextBox NewLatinTextBox(TextChangedEventHandler textChanged)
        {
            // Built on NewTextBox, so the box gets both the caller's TextChanged handler and the
            // shared tbLatin_PreviewTextInput filter.
            var textBox = NewTextBox(textChanged);
            textBox.PreviewTextInput += tbLatin_PreviewTextInput;
            return textBox;
        }

        private static ComboBox NewComboBox(SelectionChangedEventHandler selectionChanged, params object[] items)
        {
            var comboBox = new ComboBox();
            // Adding items leaves SelectedIndex at -1, so the box starts with no selection and
            // SelectionChanged is not raised until a user or code selects. With no items passed,
            // the list stays empty.
            foreach (var item in items)
                comboBox.Items.Add(item);
            comboBox.SelectionChanged += selectionChanged;
            return comboBox;
        }

        private static ToggleButton NewToggleButton(string caption, RoutedEventHandler checkedChanged)
        {
            // The same handler goes on Checked and Unchecked, so it runs on both transitions and
            // has to read IsChecked to tell them apart. Indeterminate is not subscribed; it does
            // not occur while IsThreeState keeps its default false.
            var toggleButton = new ToggleButton { Content = caption };
            toggleButton.Checked += checkedChanged;
            toggleButton.Unchecked += checkedChanged;
            return toggleButton;
        }

        private static Slider NewSlider(RoutedPropertyChangedEventHandler<double> valueChanged, double maximum)
        {
            // Minimum stays at its default 0, so maximum sets the number of positions: 1 gives 0
            // and 1, and 3 gives 0..3. Snapping to ticks of 1 rounds drag positions to whole
            // numbers, so releasing at 1.6 yields 2. ValueChanged is attached after Maximum is
            // set, so construction raises no event.
            var slider = new Slider { Maximum = maximum, TickFrequency = 1, IsSnapToTickEnabled = true };
            slider.ValueChanged += valueChanged;
            return slider;
        }
        #endregion
    }

}
