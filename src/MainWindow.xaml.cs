/*
 * Sets up the main window: it registers window-chrome and help commands, builds the modem settings
 * and a working copy, fills the port and phone lists from disk, starts the SMS worker and prepares
 * two message popups. The settings handlers edit the working copy _data, and ModemData stays the
 * object it was cloned from. TryDial is called before talking to the modem: it either consumes a
 * one-shot update flag or keeps asking the user to connect through StatusWindow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.Ports;
using MideNex.Properties;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SearchOption = System.IO.SearchOption;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace MideNex
{
	public partial class MainWindow
	{
		public ModemSettings ModemData;
		/// <summary>
		/// WorkerSupportsCancellation must be true, otherwise CancelAsync throws
		/// InvalidOperationException.
		/// </summary>
		private readonly BackgroundWorker checkSMSWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
		private readonly BackgroundWorker stayConnectionWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
		private readonly BackgroundWorker inactionWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
		private SaveFileDialog _saveFileDialog = new SaveFileDialog();
		private OpenFileDialog _openFileDialog = new OpenFileDialog();
		private string firmwarePath = "";
		/// <summary>
		/// Matches runs of characters other than digits and '+'.
		/// </summary>
		private Regex regexMask = new Regex("[^0-9\\+]+");
		private bool isSMSTabSelected;
		private ModemSettings _data;
		private string phone_prev;
		/// <summary>
		/// Holds the text boxes currently marked invalid by the settings handlers; it is created in
		/// the constructor after InitializeComponent.
		/// </summary>
		private readonly List<Control> _errorControls;
		private bool _isAdjuster;
		/// <summary>
		/// With StaysOpen false, the popup closes when the user clicks outside it; the Custom
		/// placement set here is replaced by Center in the constructor.
		/// </summary>
		private Popup popup1 = new Popup
		{
			StaysOpen = false,
			Placement = PlacementMode.Custom,
			AllowsTransparency = true
		};
        private Popup popup2 = new Popup
        {
            StaysOpen = false,
            Placement = PlacementMode.Custom,
            AllowsTransparency = true
        };

		bool _isServer;
		readonly bool _isShowAll;
		bool _isConnectedToServer;
		bool _isConnectedToCSD;
		bool update = false;

		public event Action CloseWindowEvent;

        /// <summary>
        /// Static, so every MainWindow shares it, and it is reloaded from the TextColor resource
        /// each time a window is constructed.
        /// </summary>
        private static Brush normalForeground;

		#region Overrides
		protected override void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);

			// When the window sizes to its content in both directions, a new measure pass is
			// forced once the content has rendered.
			if (SizeToContent == SizeToContent.WidthAndHeight)
				InvalidateMeasure();
		}

		private void CanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
		}

		private void CanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = (ResizeMode != ResizeMode.NoResize);
		}

		private void CloseWindow(object sender, ExecutedRoutedEventArgs e)
		{
			// Subscribers are notified before Close, while the window is still open.
			CloseWindowEvent?.Invoke();
			Close();
		}

		private void MaximizeWindow(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.MaximizeWindow(this);
		}

		private void MinimizeWindow(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.MinimizeWindow(this);
		}

		private void RestoreWindow(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.RestoreWindow(this);
		}

		private void HelpWindow(object sender, ExecutedRoutedEventArgs e)
		{
			// The embedded help file is written to the temp folder and opened with its associated
			// viewer. WaitForExit blocks this thread until the viewer closes, and only then is the
			// file deleted.
			var fileName = Path.GetTempPath() + @"MideNex.chm";
		    File.WriteAllBytes(fileName, Properties.Resources.MideNex);
			Process.Start(fileName).WaitForExit();
			File.Delete(fileName);
		}

		private void ShowSystemMenu(object sender, ExecutedRoutedEventArgs e)
		{

			var element = e.OriginalSource as FrameworkElement;

			if (element == null)
				return;

			// When maximized, the menu point is just below the element; otherwise the window
			// position and border thickness are added before the point is transformed into window
			// coordinates.
			var point = WindowState == WindowState.Maximized
				? new Point(0, element.ActualHeight)
				: new Point(Left + BorderThickness.Left, element.ActualHeight + Top + BorderThickness.Top);

			point = element.TransformToAncestor(this).Transform(point);

			SystemCommands.ShowSystemMenu(this, point);
		}
		#endregion

        public MainWindow()
		{
			DefaultStyleKey = typeof(MainWindow);
            this.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, CloseWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, MaximizeWindow, this.CanResizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, MinimizeWindow, this.CanMinimizeWindow));
		    this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, RestoreWindow, this.CanResizeWindow));
		    this.CommandBindings.Add(new CommandBinding(SystemCommands.ShowSystemMenuCommand, ShowSystemMenu));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpWindow));
            ModemData = new ModemSettings();
            // InitializeComponent must run before any named control is used below.
            InitializeComponent();

            cbPorts_DropDown(cbPortsCSD, null);
		    cbPorts_DropDown(cbPorts485, null);
			cbPorts_DropDown(cbPortsServer, null);

            // The settings handlers write into this clone, not into ModemData.
            _data = (ModemSettings)ModemData.Clone();

			_errorControls = new List<Control>();

			if (ModemData.IsInit)
				UpdatePanelElements();

            cbSwitchToModbus.IsEnabled = false;
			cb485.IsChecked = true;
            cbBaudrate.SelectedIndex = 10;

			string AppData = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			AppData += @"\Elekton";

			Directory.CreateDirectory(AppData);

			// Each .tlf file adds its name without the extension, e.g. abc.tlf gives abc, to the
			// three phone combo boxes and to Common.ArchiveOfPhones.
			string[] fileEntries = Directory.GetFiles(AppData, "*.tlf", SearchOption.TopDirectoryOnly);

			Common.StartupDirectory = AppData;
			Common.ArchiveOfPhones.Clear();

			foreach (string fileName in fileEntries)
			{
				FileInfo file = new FileInfo(fileName);
				string ph = file.Name.Replace(file.Extension, string.Empty);

				cbModemPhone.Items.Add(ph);
				cbModemPhoneServer.Items.Add(ph);
				cbOwnPhone.Items.Add(ph);

				Common.ArchiveOfPhones.Add(ph);
			}

			if (fileEntries.Length > 0)
			{
				cbModemPhone.SelectedIndex = 0;
				cbModemPhoneServer.SelectedIndex = 0;
				cbOwnPhone.SelectedIndex = 0;
				tbModemDescription_Validating(cbModemPhone);
				tbModemDescription_Validating(cbModemPhoneServer);
				tbModemDescription_Validating(cbOwnPhone);
			}

			CheckForEnableApplyButton();
			ReadConfigFile();

		    checkSMSWorker.DoWork += checkSMSWorker_DoWork;
			stayConnectionWorker.DoWork += stayConnectionWorker_DoWork;
			inactionWorker.DoWork += inactionWorker_DoWork;

			// _isAdjuster is still false here even when the bool overload is used, because that
			// overload sets it only after this constructor returns, so the SMS worker always
			// starts here.
			if (!_isAdjuster)
			{
				cbBaudrate.SelectedIndex = 10;
				checkSMSWorker.RunWorkerAsync();
			}

			_saveFileDialog.FileName = "Doc";
			_saveFileDialog.DefaultExt = ".elr";
			_saveFileDialog.Filter = "File chronology (.elr)|*.elr";

            normalForeground = (Brush)FindResource("TextColor");
		    TextBlock tb = new TextBlock()
		    {
		        Text = "Введите значение!",
                Background = Brushes.Transparent,
                Foreground = Brushes.Red,
		        FontSize = 13,
		        FontWeight = FontWeights.Bold
		    };

		    popup1.Child = tb;
		    // Center placement overrides the Custom placement from the field initializer.
		    popup1.Placement = PlacementMode.Center;
		    TextBlock tb2 = new TextBlock()
		    {
		        Text = "В модеме записан неверный PIN и PUK код для СИМ карты!",
		        Background = Brushes.Transparent,
		        Foreground = Brushes.Red,
		        FontSize = 13,
		        FontWeight = FontWeights.Bold
		    };

		    popup2.Child = tb2;
		    popup2.Placement = PlacementMode.Center;

			btDisconnect.IsEnabled = false;
			bt2B.IsEnabled = false;
			tabControlMenu.SelectedIndex = 1;
        }

		public MainWindow(bool isAdjuster)
            : this()
		{
			this._isAdjuster = isAdjuster;
			// CancelAsync only sets CancellationPending; the worker stops only if its DoWork
			// checks that flag.
			if (_isAdjuster)
				checkSMSWorker.CancelAsync();
		}


		private void UpdatePanelElements()
		{
			UpdatePanelElements(false);
		}
	

		public bool TryDial()
		{
		    // update is a one-shot bypass: a true value is cleared and reported as success without
		    // asking.
		    if (update)
		    {
                update = false;
		        return true;
		    }
            
			// Each Yes opens a modal StatusWindow with the current phone, port, baud rate and 2G
			// choice; a failed attempt asks again, and No returns false.
			while (MyMessageBox.Show("Связь с модемом не установлена.\nХотите установить связь?", "Состояние модема...", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				var dial = new StatusWindow(cbModemPhone.Text, cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value, ModemActions.Connect);
				dial.ShowDialog();
                if (dial.Successfully)
					return true;
			}

			return false;
		}
	}
}
