using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MideNex
{

    public partial class MainWindow : Window
    {
        #region Элементы интерфейса
        internal MainWindow Main;

        internal Button btUpdate, btApply, bt2B, _btFirmware, btAcceptFirmware, btDisconnect, btLogs;
        internal TabControl tabControlMenu;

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

        internal Label labelTimeRead, labelAdrInMem, labellabelIMEI, labelIMEI, labelStatusMem;
        internal ComboBox cbReasonRead;
        internal Label labelModemID, labelModemVPO, labellabelBalance, labelBalance, labelInformation;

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
        public void InitializeComponent()
        {
            Main = this;
            Main.Closing += Main_Closing;

            var rootGrid = new Grid();
            rootGrid.MouseDown += Grid_MouseDown;
            rootGrid.MouseEnter += Grid_MouseEnter;
            rootGrid.MouseLeave += Grid_MouseLeave;

            btUpdate = NewButton(btUpdate_Click);
            btApply = NewButton(btApply_Click);
            bt2B = NewButton(bt2B_Click);
            _btFirmware = NewButton(_btFirmware_Click);
            btAcceptFirmware = NewButton(btAcceptFirmware_Click);
            btDisconnect = NewButton(btDisconnect_Click);
            btLogs = NewButton(btLogs_Click);
            var toolbar = Stack(Orientation.Horizontal, btUpdate, btApply, bt2B, _btFirmware, btAcceptFirmware, btDisconnect, btLogs);

            tabControlMenu = new TabControl();
            tabControlMenu.SelectionChanged += tabControlMenu_SelectionChanged;
            tabControlMenu.Items.Add(BuildConnectionPage());
            tabControlMenu.Items.Add(BuildSmsPage());
            tabControlMenu.Items.Add(BuildInformationPage());
            tabControlMenu.Items.Add(BuildOutputsPage());
            tabControlMenu.Items.Add(BuildSimPage());
            tabControlMenu.Items.Add(BuildGprsPage());
            tabControlMenu.Items.Add(BuildLanPage());

            var dock = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            dock.Children.Add(toolbar);
            dock.Children.Add(tabControlMenu);
            rootGrid.Children.Add(dock);

            Content = rootGrid;
        }

        private TabItem BuildConnectionPage()
        {
            cbCSD = new ToggleButton();
            cbCSD.Checked += cbMode_Checked;
            cb485 = new ToggleButton();
            cb485.Checked += cbMode_Checked;
            cbServer = new ToggleButton();
            cbServer.Checked += cbMode_Checked;

            cbModemPhone = new ComboBox { IsEditable = true };
            cbModemPhone.PreviewKeyDown += cbModemPhone_PreviewKeyDown;
            cbModemPhone.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbModemPhone_TextChanged));
            cbModemPhone.PreviewTextInput += cbModemPhone_PreviewTextInput;
            cbPortsCSD = new ComboBox();
            cbPortsCSD.DropDownOpened += cbPorts_DropDown;
            _is2G = new ToggleButton();
            cbDisconnect = new ToggleButton();
            GridCSD = Fill(new Grid(), cbModemPhone, cbPortsCSD, _is2G, cbDisconnect);

            cbPorts485 = new ComboBox();
            cbPorts485.DropDownOpened += cbPorts_DropDown;
            cbBaudrate = new ComboBox();
            Grid485 = Fill(new Grid(), cbPorts485, cbBaudrate);

            cbModemPhoneServer = new ComboBox { IsEditable = true };
            cbModemPhoneServer.PreviewKeyDown += cbModemPhoneServer_PreviewKeyDown;
            cbModemPhoneServer.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbModemPhone_TextChanged));
            cbModemPhoneServer.PreviewTextInput += cbModemPhoneServer_PreviewTextInput;
            cbPortsServer = new ComboBox();
            cbPortsServer.DropDownOpened += cbPorts_DropDown;
            GridServer = Fill(new Grid(), cbModemPhoneServer, cbPortsServer);

            cbOwnPhone = new ComboBox { IsEditable = true };
            cbOwnPhone.PreviewKeyDown += cbOwnPhone_PreviewKeyDown;
            cbOwnPhone.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbModemPhone_TextChanged));
            cbOwnPhone.PreviewTextInput += cbOwnPhone_PreviewTextInput;
            cbDialBSK = new ToggleButton();
            cbCheckFirmware = new ToggleButton();

            return Page("Связь", cbCSD, cb485, cbServer, GridCSD, Grid485, GridServer, cbOwnPhone, cbDialBSK, cbCheckFirmware);
        }

        private TabItem BuildSmsPage()
        {
            cbTemplate = new ComboBox { IsEditable = true };
            cbTemplate.SelectionChanged += cbTemplate_SelectionChanged;
            cbTemplate.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(cbTemplate_TextChanged));
            cbTemplate.PreviewKeyDown += cbTemplate_PreviewKeyDown;
            countSym_Label = new Label();
            richSMSData = new RichTextBox();
            richSMSData.TextChanged += richSMSData_TextChanged;
            btSaveAsTemplate = NewButton(btSaveAsTemplate_Click);
            btSend = NewButton(btSend_Click);
            richArrivedSMS = new Label();
            onClearArrivedSMS = NewButton(onClearArrivedSMS_Click);

            tabPageSMS = Fill(new Grid(), cbTemplate, countSym_Label, richSMSData, btSaveAsTemplate, btSend, richArrivedSMS, onClearArrivedSMS);
            return new TabItem { Header = "SMS", Content = tabPageSMS };
        }

        private TabItem BuildInformationPage()
        {
            labelTimeRead = new Label();
            labelAdrInMem = new Label();
            labellabelIMEI = new Label();
            labelIMEI = new Label();
            labelStatusMem = new Label();
            cbReasonRead = new ComboBox();
            labelModemID = new Label();
            labelModemVPO = new Label();
            labellabelBalance = new Label();
            labelBalance = new Label();
            labelInformation = new Label();

            return Page("Информация", labelTimeRead, labelAdrInMem, labellabelIMEI, labelIMEI, labelStatusMem, cbReasonRead,
                        labelModemID, labelModemVPO, labellabelBalance, labelBalance, labelInformation);
        }

        private TabItem BuildOutputsPage()
        {
            tbAnal1 = NewTextBox(tbAnal_TextChanged);
            tbAnal2 = NewTextBox(tbAnal_TextChanged);
            tbAnal3 = NewTextBox(tbAnal_TextChanged);
            tbAnal4 = NewTextBox(tbAnal_TextChanged);
            gbAnal = Fill(new Grid(), tbAnal1, tbAnal2, tbAnal3, tbAnal4);

            labelDigOutputs = new Label();
            gbDigOutputs = Fill(new Grid(), labelDigOutputs);

            cbReleOut1 = NewComboBox(сbReleOut1_SelectionChanged);
            cbReleOut2 = NewComboBox(сbReleOut2_SelectionChanged);
            gbRele = Fill(new Grid(), cbReleOut1, cbReleOut2);

            tbControlledStationID = NewTextBox(tbControlledStationID_Validating);
            cbTypeOfStatation = NewComboBox(cbTypeOfStatation_SelectionChanged);
            tbSpeedWithModem = NewTextBox(tbSpeedWithModem_TextChanged);
            labeltbProtocol_SU = new Label();
            tbProtocol_SU = NewComboBox(tbProtocol_SU_SelectionChanged);
            cbFilterModbus = NewToggleButton(cbFilterModbus_Checked);
            labelSwitchToModbus = new Label();
            cbSwitchToModbus = NewToggleButton(cbSwitchToModbus_Checked);
            cbLevelLog_label = new Label();
            cbLevelLog = NewComboBox(cbLevelLog_SelectionChanged);

            cbDOOut1 = NewToggleButton(cbDOOut1_Checked);
            DigOn1_Label = new Label();
            DigOn1_Slider = NewSlider(DigOn1_Slider_ValueChanged);
            cbDO1_actions = NewComboBox(cbDO1_actions_SelectionChanged);
            DigOut1_Grid = Fill(new Grid(), cbDOOut1, DigOn1_Label, DigOn1_Slider, cbDO1_actions);

            cbDOOut2 = NewToggleButton(cbDOOut2_Checked);
            DigOn2_Label = new Label();
            DigOn2_Slider = NewSlider(DigOn2_Slider_ValueChanged);
            cbDO2_actions = NewComboBox(cbDO2_actions_SelectionChanged);
            DigOut2_Grid = Fill(new Grid(), cbDOOut2, DigOn2_Label, DigOn2_Slider, cbDO2_actions);

            cbDO_Off = NewToggleButton(cbDO_Off_Checked);
            cbDO_On = NewToggleButton(cbDO_On_Checked);
            DigOutRep_Grid = Fill(new Grid(), cbDO_Off, cbDO_On);

            cbTimerResponse = NewToggleButton(cbTimerResponse_Checked);
            tbAutoDial = NewTextBox(tbAutoDial_TextChanged);
            cbTimerActions = NewComboBox(cbTimerActions_SelectionChanged);
            tbPhoneAutoDialing = NewTextBox(tbPhoneAutoDialing_TextChanged);
            TimerSets_Grid = Fill(new Grid(), cbTimerResponse, tbAutoDial, cbTimerActions, tbPhoneAutoDialing);

            return Page("Входы/выходы", gbAnal, gbDigOutputs, gbRele, tbControlledStationID, cbTypeOfStatation, tbSpeedWithModem,
                        labeltbProtocol_SU, tbProtocol_SU, cbFilterModbus, labelSwitchToModbus, cbSwitchToModbus,
                        cbLevelLog_label, cbLevelLog, DigOut1_Grid, DigOut2_Grid, DigOutRep_Grid, TimerSets_Grid);
        }

        private TabItem BuildSimPage()
        {
            labelPinCode = new Label();
            tbPinCode = NewTextBox(tbPinCode_TextChanged);
            labelUSSD = new Label();
            label2USSD = new Label();
            tbBalanceNumber = NewTextBox(tbBalanceNumber_TextChanged);
            tbBalanceNumberText = NewTextBox(tbBalanceNumberText_TextChanged);
            tbBalanceNumberText.PreviewTextInput += tbUSSD_PreviewTextInput;
            tbPUKSIM1 = NewTextBox(tbPUKSIM1_TextChanged);
            tbPINSIM1 = NewTextBox(tbPINSIM1_TextChanged);
            tbOwnPhone1 = NewTextBox(tbOwnPhone1_TextChanged);
            cbRoamingSIM1 = NewToggleButton(cbRoamingSIM1_Checked);

            tbBalanceNumber2 = NewTextBox(tbBalanceNumber2_TextChanged);
            tbBalanceNumberText2 = NewTextBox(tbBalanceNumberText2_TextChanged);
            tbBalanceNumberText2.PreviewTextInput += tbUSSD_PreviewTextInput;
            tbPUKSIM2 = NewTextBox(tbPUKSIM2_TextChanged);
            tbPINSIM2 = NewTextBox(tbPINSIM2_TextChanged);
            tbOwnPhone2 = NewTextBox(tbOwnPhone2_TextChanged);
            cbRoamingSIM2 = NewToggleButton(cbRoamingSIM2_Checked);
            gbServiceSIM2 = Fill(new Grid(), tbBalanceNumber2, tbBalanceNumberText2, tbPUKSIM2, tbPINSIM2, tbOwnPhone2, cbRoamingSIM2);

            cbUseSim2 = NewToggleButton(cbUseSim2_Checked);
            cbUseAutoSims = NewToggleButton(cbUseAutoSims_Checked);
            gbAutoSIM = Fill(new Grid(), cbUseSim2, cbUseAutoSims);

            lbWhitelist = new ListBox();
            tbWhitelistEdit = NewTextBox(tbWhitelistEdit_TextChanged);
            btAddWhitelist = NewButton(btAddWhitelist_Click);
            btRemoveWhitelist = NewButton(btRemoveWhitelist_Click);
            gbWhitelist = Fill(new Grid(), lbWhitelist, tbWhitelistEdit, btAddWhitelist, btRemoveWhitelist);

            tbPhone1 = NewTextBox(tbPhone1_TextChanged);
            cbPhone1ON = NewToggleButton(cbPhone1ON_Checked);
            cbPhone1OFF = NewToggleButton(cbPhone1OFF_Checked);
            InfoDig1_01_Slider_1 = NewSlider(InfoDig1_01_Slider_1_ValueChanged);
            InfoDig1_01_Label_1 = new Label();
            InfoDig2_01_Slider_1 = NewSlider(InfoDig2_01_Slider_1_ValueChanged);
            InfoDig2_01_Label_1 = new Label();
            InfoDig1_10_Slider_1 = NewSlider(InfoDig1_10_Slider_1_ValueChanged);
            InfoDig1_10_Label_1 = new Label();
            InfoDig2_10_Slider_1 = NewSlider(InfoDig2_10_Slider_1_ValueChanged);
            InfoDig2_10_Label_1 = new Label();

            tbPhone2 = NewTextBox(tbPhone2_TextChanged);
            cbPhone2ON = NewToggleButton(cbPhone2ON_Checked);
            cbPhone2OFF = NewToggleButton(cbPhone2OFF_Checked);
            InfoDig1_01_Slider_2 = NewSlider(InfoDig1_01_Slider_2_ValueChanged);
            InfoDig1_01_Label_2 = new Label();
            InfoDig2_01_Slider_2 = NewSlider(InfoDig2_01_Slider_2_ValueChanged);
            InfoDig2_01_Label_2 = new Label();
            InfoDig1_10_Slider_2 = NewSlider(InfoDig1_10_Slider_2_ValueChanged);
            InfoDig1_10_Label_2 = new Label();
            InfoDig2_10_Slider_2 = NewSlider(InfoDig2_10_Slider_2_ValueChanged);
            InfoDig2_10_Label_2 = new Label();

            return Page("SIM", labelPinCode, tbPinCode, labelUSSD, label2USSD, tbBalanceNumber, tbBalanceNumberText,
                        tbPUKSIM1, tbPINSIM1, tbOwnPhone1, cbRoamingSIM1, gbServiceSIM2, gbAutoSIM, gbWhitelist,
                        tbPhone1, cbPhone1ON, cbPhone1OFF,
                        InfoDig1_01_Slider_1, InfoDig1_01_Label_1, InfoDig2_01_Slider_1, InfoDig2_01_Label_1,
                        InfoDig1_10_Slider_1, InfoDig1_10_Label_1, InfoDig2_10_Slider_1, InfoDig2_10_Label_1,
                        tbPhone2, cbPhone2ON, cbPhone2OFF,
                        InfoDig1_01_Slider_2, InfoDig1_01_Label_2, InfoDig2_01_Slider_2, InfoDig2_01_Label_2,
                        InfoDig1_10_Slider_2, InfoDig1_10_Label_2, InfoDig2_10_Slider_2, InfoDig2_10_Label_2);
        }

        private TabItem BuildGprsPage()
        {
            labelProtocolType = new Label();
            cbProtocolType = NewComboBox(cbProtocolType_SelectionChanged);
            labelDNS2 = new Label();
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
            gbSIM2 = Fill(new Grid(), tbGPRSLogin2, tbGPRSPassword2, tbGPRSEntryPoint2, tbGPRSDNS_SIM2, tbGPRSDNS2_SIM2);

            labelAdrPort = new Label();
            tbFTPSite = NewLatinTextBox(tbFTPSite_TextChanged);
            tbPortConnect = NewTextBox(tbPortConnect_TextChanged);
            labelConnType = new Label();
            cbConnType = NewComboBox(cbConnType_SelectionChanged);

            cbGPRSOut1 = NewToggleButton(cbGPRSOut1_Checked);
            FTPDigOn1_Label = new Label();
            FTPDigOn1_Slider = NewSlider(FTPDigOn1_Slider_ValueChanged);
            labelSendIN1_actions = new Label();
            SendIN1_actions = NewComboBox(SendIN1_actions_SelectionChanged);
            cbGPRS_OFF = NewToggleButton(cbGPRS_OFF_Checked);
            cbGPRSOut2 = NewToggleButton(cbGPRSOut2_Checked);
            FTPDigOn2_Label = new Label();
            FTPDigOn2_Slider = NewSlider(FTPDigOn2_Slider_ValueChanged);
            labelSendIN2_actions = new Label();
            SendIN2_actions = NewComboBox(SendIN2_actions_SelectionChanged);
            cbGPRS_ON = NewToggleButton(cbGPRS_ON_Checked);
            cbGPRS_SentByTimer = NewToggleButton(cbGPRS_SentByTimer_Checked);
            tbGPRSPeriodAutoDial = NewTextBox(tbGPRSPeriodAutoDial_TextChanged);
            TimerRD_actions = NewComboBox(TimerRD_actions_SelectionChanged);
            tbFTPLogin = NewLatinTextBox(tbFTPLogin_TextChanged);
            tbFTPPassword = NewLatinTextBox(tbFTPPassword_TextChanged);
            labelPeriodCommandCheck = new Label();
            tbPeriodCommandCheck = NewTextBox(tbPeriodCommandCheck_TextChanged);
            gbFTP = Fill(new Grid(), cbGPRSOut1, FTPDigOn1_Label, FTPDigOn1_Slider, labelSendIN1_actions, SendIN1_actions,
                         cbGPRS_OFF, cbGPRSOut2, FTPDigOn2_Label, FTPDigOn2_Slider, labelSendIN2_actions, SendIN2_actions,
                         cbGPRS_ON, cbGPRS_SentByTimer, tbGPRSPeriodAutoDial, TimerRD_actions, tbFTPLogin, tbFTPPassword,
                         labelPeriodCommandCheck, tbPeriodCommandCheck);

            return Page("GPRS", labelProtocolType, cbProtocolType, labelDNS2, tbGPRSLogin, tbGPRSPassword, tbGPRSEntryPoint,
                        tbGPRSDNS, tbGPRSDNS2, gbSIM2, labelAdrPort, tbFTPSite, tbPortConnect, labelConnType, cbConnType, gbFTP);
        }

        private TabItem BuildLanPage()
        {
            tbLanIpAddress = NewTextBox(tbLanIpAddress_TextChanged);
            tbLanPort = NewTextBox(tbLanPort_TextChanged);
            tbLanMask = NewTextBox(tbLanMask_TextChanged);
            cbFilterModbusLan = NewToggleButton(cbFilterModbusLan_Checked);
            labelLanType = new Label();
            cbLanType = NewComboBox(cbLanType_SelectionChanged);
            labelLanIpAddressController = new Label();
            tbLanIpAddressController = NewTextBox(tbLanIpAddressController_TextChanged);
            labelLanPortController = new Label();
            tbLanPortController = NewTextBox(tbLanPortController_TextChanged);

            return Page("LAN", tbLanIpAddress, tbLanPort, tbLanMask, cbFilterModbusLan, labelLanType, cbLanType,
                        labelLanIpAddressController, tbLanIpAddressController, labelLanPortController, tbLanPortController);
        }
        #endregion

        #region Вспомогательные методы построения
        private static StackPanel Stack(Orientation orientation, params UIElement[] children)
        {
            var panel = new StackPanel { Orientation = orientation };
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        private static Grid Fill(Grid grid, params UIElement[] children)
        {
            grid.Children.Add(Stack(Orientation.Vertical, children));
            return grid;
        }

        private static TabItem Page(string header, params UIElement[] children)
        {
            return new TabItem { Header = header, Content = new ScrollViewer { Content = Stack(Orientation.Vertical, children) } };
        }

        private static Button NewButton(RoutedEventHandler click)
        {
            var button = new Button();
            button.Click += click;
            return button;
        }

        private static TextBox NewTextBox(TextChangedEventHandler textChanged)
        {
            var textBox = new TextBox();
            textBox.TextChanged += textChanged;
            return textBox;
        }

        private TextBox NewLatinTextBox(TextChangedEventHandler textChanged)
        {
            var textBox = NewTextBox(textChanged);
            textBox.PreviewTextInput += tbLatin_PreviewTextInput;
            return textBox;
        }

        private static ComboBox NewComboBox(SelectionChangedEventHandler selectionChanged)
        {
            var comboBox = new ComboBox();
            comboBox.SelectionChanged += selectionChanged;
            return comboBox;
        }

        private static ToggleButton NewToggleButton(RoutedEventHandler checkedChanged)
        {
            var toggleButton = new ToggleButton();
            toggleButton.Checked += checkedChanged;
            toggleButton.Unchecked += checkedChanged;
            return toggleButton;
        }

        private static Slider NewSlider(RoutedPropertyChangedEventHandler<double> valueChanged)
        {
            var slider = new Slider();
            slider.ValueChanged += valueChanged;
            return slider;
        }
        #endregion
    }

}
