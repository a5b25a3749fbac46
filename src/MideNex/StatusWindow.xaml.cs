/*
 * Runs one modem or controller operation on a BackgroundWorker while the window lists its progress
 * text, then closes itself unless the user ticked the keep-open box. Each constructor that takes a
 * ModemActions value stores the action and its inputs and starts the worker last. worker_DoWork
 * dispatches on the action to a routine that talks through the shared MainWindow.Modbus object on
 * a direct link or MainWindow.server when relaying through the server. Routines report text
 * through ReportProgress, set Successfully and hand byte results to RunWorkerCompleted, which
 * copies them into Data. Long reads and firmware uploads keep resume state in MainWindow's Saved*
 * fields, and closing while busy only requests cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MideNex
{
    /// <summary>
    /// Логика взаимодействия для StatusWindow.xaml
    /// </summary>
    public partial class StatusWindow
    {
        /// <summary>
        /// Raised by the title-bar close command just before Close; Esc and other ways of closing
        /// call Close directly and do not raise it.
        /// </summary>
        public event Action CloseWindowEvent;

        /// <summary>
        /// Chooses the routine worker_DoWork runs; set only by the overloads that also start the
        /// worker, and left at its default value by the two base constructors.
        /// </summary>
        private readonly ModemActions _action;	//активность объекта

        private delegate void SetTextCallback(string text);

        /// <summary>
        /// Carries the selected routine off the UI thread; because RunWorkerAsync is called from a
        /// constructor on the UI thread, ProgressChanged and RunWorkerCompleted are raised back on
        /// that thread, where they may touch controls.
        /// </summary>
        private readonly BackgroundWorker worker;

        /// <summary>
        /// Параметры работы окна статуса
        /// </summary>
        public bool Successfully;
        /// <summary>
        /// Input buffer for writes and model checks, and the output of read actions, which
        /// RunWorkerCompleted replaces with a copy of e.Result or null. For the settings actions it
        /// holds the 694-byte register image GetModemSettings builds, with register r at bytes 2r
        /// and 2r+1 for the first 297 registers.
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// True while the keep-open check box is ticked; RunWorkerCompleted then leaves the window
        /// open so the user can read the log.
        /// </summary>
        private bool _userShouldCloseWindow;
        /// <summary>
        /// Options read by most routines: one flag makes them reopen the port themselves, others
        /// add single-register writes in SaveModemSettings. The base constructors build it with two
        /// false arguments and some overloads replace it.
        /// </summary>
        private readonly AdjusterSettings _adjuster;
        /// <summary>
        /// Path of the firmware file that Firmware reads whole; it is also compared with
        /// MainWindow.SavedFirmware to decide whether an earlier upload may be resumed.
        /// </summary>
        private string _firmware;
        /// <summary>
        /// Number dialed on a direct link, the modem number sent to the server in relay mode, and
        /// the key that ties saved firmware progress to one modem.
        /// </summary>
        private string _phone;
        /// <summary>
        /// Read only by Connect, which sends the operator-selection command when this is true and
        /// the server is not used.
        /// </summary>
        private bool _is2G;
        /// <summary>
        /// Serial speed parsed from the constructor's text argument; used whenever a routine
        /// reopens the port.
        /// </summary>
        private int _baudrate;
        /// <summary>
        /// Text form of the log built by GetLogs; that path sets no e.Result, so callers read this
        /// field instead of Data.
        /// </summary>
        public string Logs;

        /// <summary>
        /// Client number sent together with the modem number when GetConnectionWithModem asks the
        /// server for a link.
        /// </summary>
        private string _ownphone;
        /// <summary>
        /// Server host and port taken from the application settings; only GetConnectionWithModem
        /// uses them.
        /// </summary>
        private string _address;
        private string _port;
        private int _address_port;
        /// <summary>
        /// Picks MainWindow.server over MainWindow.Modbus in most routines, skips the operator
        /// command in Connect and switches reply offsets in several readers.
        /// </summary>
        private bool _isServer;
        /// <summary>
        /// Controller id that worker_DoWork reads from register 10 before either event log read;
        /// only the low byte of the register is kept.
        /// </summary>
        private byte idStation;
        /// <summary>
        /// SMS texts sent in list order by SendSMS; each character is turned into one byte, so a
        /// character above 255 makes Convert.ToByte throw and ends the run.
        /// </summary>
        private readonly List<string> _listOfSms;

        /// <summary>
        /// After the first render a window sized to its content is measured again, so its size
        /// follows the content as it was actually laid out.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            if (SizeToContent == SizeToContent.WidthAndHeight)
                InvalidateMeasure();
        }

        /// <summary>
        /// Maximize and restore are enabled only when the window may be resized, with or without a
        /// grip.
        /// </summary>
        private void CanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
        }

        /// <summary>
        /// Minimize is enabled for every resize mode except NoResize, so CanMinimize enables it
        /// too.
        /// </summary>
        private void CanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }

        /// <summary>
        /// Listeners are notified first; Close then runs Window_Closing, which keeps the window
        /// open while the worker is still busy.
        /// </summary>
        private void CloseWindow(object sender, ExecutedRoutedEventArgs e)
        {
            if (CloseWindowEvent != null)
                CloseWindowEvent();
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

        private void ShowSystemMenu(object sender, ExecutedRoutedEventArgs e)
        {
            // Only a framework element as the command source gives a height to place the menu
            // under; any other source shows no menu.
            var element = e.OriginalSource as FrameworkElement;
            if (element == null)
                return;

            // A maximized window uses the element's bottom edge at x 0; otherwise the window's
            // position and border thickness are added before the point is carried from element
            // into window coordinates.
            var point = WindowState == WindowState.Maximized
                ? new Point(0, element.ActualHeight)
                : new Point(Left + BorderThickness.Left, element.ActualHeight + Top + BorderThickness.Top);
            point = element.TransformToAncestor(this).Transform(point);
            SystemCommands.ShowSystemMenu(this, point);
        }

        /// <summary>
        /// Конструкторы окна статуса
        /// </summary>
        /// <param name="phone"> Телефон </param>
        /// <param name="port"> Порт </param>
        /// <param name="baudrate"> Скорость </param>
        /// <param name="is2G"> 2G-мод </param>
        /// 
        public StatusWindow(string phone, string port, string baudrate, bool is2G)
        {
            // Base constructor for direct GSM links: it prepares the worker, commands and labels
            // but starts nothing, so the overloads below set the action and inputs and call
            // RunWorkerAsync last.
            worker = new BackgroundWorker {WorkerReportsProgress = true, WorkerSupportsCancellation = true};

            Logs = string.Empty;
            _address = Properties.Settings.Default.ServerAddress;
            _address_port = Properties.Settings.Default.ServerPort;

            // Takes the style registered for MainWindow, so both windows share one template.
            DefaultStyleKey = typeof(MainWindow);

            // Routes the title-bar system commands to the handlers above; the CanExecute handlers
            // gate maximize, restore and minimize on ResizeMode.
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, CloseWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, MaximizeWindow, CanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, MinimizeWindow, CanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, RestoreWindow, CanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.ShowSystemMenuCommand, ShowSystemMenu));


            Owner = Application.Current.MainWindow;

            // The handlers are wired here, before any overload calls RunWorkerAsync, so no
            // progress or completion event can be raised without a handler.
            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.ProgressChanged += worker_ProgressChanged;

            // Every window stores a fresh unsignaled event in the shared App field; Window_Closing
            // sets it when the user aborts a running operation.
            App.AbortingOperation = new ManualResetEvent(false);

            Data = null;
            Successfully = false;

            // Default options; the overloads taking an AdjusterSettings replace them before
            // starting the worker.
            _adjuster = new AdjusterSettings(false, false);

            // Named controls such as modemPhone and listOfActions exist only after this call, so
            // the label assignments below and any progress text must come after it.
            InitializeComponent();

            ///////////////////// for closing by Esc ///////////////
            PreviewKeyDown += (s, e) =>
            {
                // Esc goes through Close, so while the worker is busy Window_Closing turns it into
                // a cancel request instead of closing at once.
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            };
            ////////////////////////////////////////////////////////

            _is2G = is2G;

            _phone = phone;
            _port = port;
            // int.Parse throws FormatException for text that is not a whole number, and the
            // exception leaves this constructor.
            _baudrate = int.Parse(baudrate);
            modemPhone.Content = _phone;
            modemPort.Content = _port;
        }

        /// <summary>
        /// Конструкторы окна статуса
        /// </summary>
        /// <param name="port"> Порт </param>
        /// <param name="modemphone"> Телефон модема </param>
        /// <param name="ownphone"> Телефон клиента </param>
        /// <param name="baudrate"> Скорость </param>
        /// <param name="isServer"> Использование сервера </param>
        /// 
        public StatusWindow(string port, string modemphone, string ownphone, string baudrate, bool isServer)
        {
            // Base constructor for links through the server; setup matches the direct constructor,
            // and _isServer plus the client number are what differ for the routines.
            worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            Logs = string.Empty;
            _address = Properties.Settings.Default.ServerAddress;
            _address_port = Properties.Settings.Default.ServerPort;

            DefaultStyleKey = typeof(MainWindow);

            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, CloseWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, MaximizeWindow, CanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, MinimizeWindow, CanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, RestoreWindow, CanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.ShowSystemMenuCommand, ShowSystemMenu));


            Owner = Application.Current.MainWindow;

            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.ProgressChanged += worker_ProgressChanged;

            App.AbortingOperation = new ManualResetEvent(false);

            Data = null;
            Successfully = false;

            _adjuster = new AdjusterSettings(false, false);

            InitializeComponent();

            ///////////////////// for closing by Esc ///////////////
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            };
            ////////////////////////////////////////////////////////

            _phone = modemphone;
            // Sent to the server together with the modem number by GetConnectionWithModem.
            _ownphone = ownphone;
            _baudrate = int.Parse(baudrate);

            _port = port;

            // Makes most routines use MainWindow.server and makes Connect skip operator selection
            // and expect a voice-call reply.
            _isServer = isServer;

            modemPhone.Content = _phone;
            modemPort.Content = _port;
        }

        /// <summary>
        /// Конструкторы окна статуса
        /// </summary>
        /// <param name="port"> Порт </param>
        /// <param name="modemphone"> Телефон модема </param>
        /// <param name="ownphone"> Телефон клиента </param>
        /// <param name="baudrate"> Скорость </param>
        /// <param name="isServer"> Использование сервера </param>
        /// <param name="action"> Активность </param>
        /// 
        public StatusWindow(string port, string modemphone, string ownphone, string baudrate, bool isServer, ModemActions action)
            : this(port, modemphone, ownphone, baudrate, isServer)
        {
            // The action is stored after the chained constructor so the worker, started on the
            // next line, reads its final value.
            _action = action;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Server-mode firmware upload; the path must be stored before the worker starts because
        /// Firmware reads it at once.
        /// </summary>
        public StatusWindow(string port, string modemphone, string ownphone, string baudrate, bool isServer, ModemActions action, string firmware)
            : this(port, modemphone, ownphone, baudrate, isServer)
        {
            _firmware = firmware;
            _action = action;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Server-mode overload for actions that write bytes; the array is copied into Data, and a
        /// null array leaves Data null.
        /// </summary>
        public StatusWindow(string port, string modemphone, string ownphone, string baudrate, bool isServer, ModemActions action, byte[] array)
            : this(port, modemphone, ownphone, baudrate, isServer)
        {
            // Array.Clone makes a separate byte array, so later changes by the caller do not reach
            // the bytes being written.
            if (array != null) Data = (byte[]) array.Clone();
            _action = action;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Конструкторы окна статуса
        /// </summary>
        /// <param name="phone">Номер телефона</param>
        /// <param name="port">Порт</param>
        /// <param name="baudrate">Скорость</param>
        /// <param name="is2G">2G-Mod</param>
        /// <param name="action">Активность</param>
        /// 
        public StatusWindow(string phone, string port, string baudrate, bool is2G, ModemActions action)
            : this(phone, port, baudrate, is2G)
        {
            _action = action;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Direct-mode overload with caller options; the readonly field may be reassigned here
        /// because this is still a constructor.
        /// </summary>
        public StatusWindow(string phone, string port, string baudrate, bool is2G, ModemActions action, AdjusterSettings adjuster)
            : this(phone, port, baudrate, is2G)
        {
            _action = action;
            _adjuster = adjuster;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Direct-mode firmware upload with caller options; firmware path, action and options are
        /// all set before RunWorkerAsync.
        /// </summary>
        public StatusWindow(string phone, string port, string baudrate, bool is2G, ModemActions action, AdjusterSettings adjuster, string firmware)
            : this(phone, port, baudrate, is2G)
        {
            _firmware = firmware;
            _action = action;
            _adjuster = adjuster;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// SMS sending: the phone label and title are changed before the worker starts, and the
        /// list is stored by reference.
        /// </summary>
        public StatusWindow(string phone, string port, string baudrate, bool is2G, ModemActions action, List<string> listOfSms)
            : this(phone, port, baudrate, is2G)
        {
            modemPhone_Label.Content = "Номер абонента:";
            Title = "Отправка SMS...";
            _action = action;
            _listOfSms = listOfSms;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Direct-mode overload for byte inputs such as a settings image to write; Data gets a
        /// copy, or stays null.
        /// </summary>
        public StatusWindow(string phone, string port, string baudrate, bool is2G, ModemActions action, byte[] array)
            : this(phone, port, baudrate, is2G)
        {
            if (array != null) Data = (byte[])array.Clone();
            _action = action;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same as the overload above but also replaces the default options, which
        /// SaveModemSettings reads for its extra writes.
        /// </summary>
        public StatusWindow(string phone, string port, string baudrate, bool is2G, ModemActions action, byte[] array, AdjusterSettings adjuster)
            : this(phone, port, baudrate, is2G)
        {
            if (array != null) Data = (byte[])array.Clone();
            _adjuster = adjuster;
            _action = action;
            worker.RunWorkerAsync();
        }

        #region Threads
        /// <summary>
        /// Reports text and clears the caller's buffer so a later report cannot repeat it. After
        /// cancellation the call comes from RunWorkerCompleted, when ReportProgress can no longer
        /// be used, so the progress handler is called directly on the UI thread.
        /// </summary>
        private void AddMessage(bool isCanceled, ref string text)
        {
            if (!isCanceled)
                AddMessage(ref text);
            else
                worker_ProgressChanged(null, new ProgressChangedEventArgs(0, text));
            text = "";
        }

        /// <summary>
        /// Reports and clears; the GSM routines fill text by reference, so clearing keeps each
        /// reply from being shown twice.
        /// </summary>
        private void AddMessage(ref string text)
        {
            AddMessage(text);
            text = "";
        }

        /// <summary>
        /// Same choice between ReportProgress and a direct handler call as above, for text that is
        /// not reused.
        /// </summary>
        private void AddMessage(bool isCanceled, string text)
        {
            if (!isCanceled)
                worker.ReportProgress(0, text);
            else
                worker_ProgressChanged(null, new ProgressChangedEventArgs(0, text));
        }

        /// <summary>
        /// Progress code 0: text only.
        /// </summary>
        private void AddMessage(string text)
        {
            worker.ReportProgress(0, text);
        }

        /// <summary>
        /// Progress code 1: text, handled exactly like code 0 by worker_ProgressChanged.
        /// </summary>
        private void AddMessageAndUpdateTimer(string text)
        {
            worker.ReportProgress(1, text);
        }

        /// <summary>
        /// Progress code 2 without text; worker_ProgressChanged drops it.
        /// </summary>
        private void UpdateTimer()
        {
            worker.ReportProgress(2);
        }

        /// <summary>
        /// Called when a reply is missing or has the wrong length. Every path ends in an exception,
        /// so callers never go on to index a bad reply. Over the server or without the modem it
        /// fails at once; otherwise it first checks the modem's command mode to pick the message.
        /// </summary>
        private void CheckResponseAtModem(ModbusProvider modbus)
        {
            if (_isServer) throw new Exception("Сбой при передаче данных!");
            if (_adjuster.WithoutModem) throw new Exception("Сбой при передаче данных!");

            string text = "";
            AddMessage("\nПроверка командного режима...");
            // A true result leads to the no-connection message; otherwise the generic
            // data-not-received message below is thrown.
            if (modbus.GSMCheckAT(ref text))
            {
                AddMessage(ref text);
                throw new Exception("Нет связи с модемом!\nПопробуйте снова.");
            }
            AddMessage(ref text);

            throw new Exception("Данные не получены!");
        }
        
        #region Routines of Event Logs Reading

        private void GetLogs()
        {
            // Reads a fixed 3000-byte log in requests whose size adapts to failures, then turns
            // the bytes into display text in Logs; errors show a message box and leave
            // Successfully false.
            ModbusGsm modbus = MainWindow.Modbus;
            try
            {
                AddMessageAndUpdateTimer("Чтение лога с модема...\n");
                // Without the modem the port is closed and reopened on the stored port and speed,
                // so the read starts on a fresh connection; the other routines repeat this step.
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }

                // batchsize is in 16-bit words and kept between 10 and 120, n counts bytes read,
                // ppr is the last percent shown and cbr counts failures at the minimum size.
                int batchsize = 120;
                int n = 0;
                int ppr = 0;
                int cbr = 0;
                List<byte> outp = new List<byte>();

                AddMessageAndUpdateTimer(String.Format("<-> Размер пакета (слов): {0}\n", batchsize));
                do
                {
                    // Words left, capped by batchsize: after 2880 bytes, 1500 - 1440 = 60 words
                    // remain, so a 120-word request shrinks to 60.
                    int batchlen = 3000 / 2 - n / 2;
                    if (batchlen >= batchsize)
                        batchlen = batchsize;

                    // Start register n/2 and length batchlen are each split into high and low
                    // bytes; for n = 2880 the start 1440 is sent as 5 and 160.
                    List<byte> array = modbus.GetFunction(252, 4, (byte) ((n/2 >> 8) & 255), (byte) ((n/2) & 255), (byte) ((batchlen >> 8) & 255), (byte) (batchlen & 255));
                    if (worker.CancellationPending)
                        return;

                    // A good reply is 5 framing bytes plus two per word. Anything else halves the
                    // batch; from 120 that goes 60, 30, 15, then 7 is raised to 10 and the counter
                    // starts, so the seventh failure in a row at the minimum throws.
                    if (array == null || array.Count != 5 + batchlen*2)
                    {
                        batchsize = batchsize / 2;
                        if (batchsize < 10)
                        {
                            batchsize = 10;
                            cbr++;
                            AddMessageAndUpdateTimer(String.Format("Ошибка получения (адрес:{0}). Повтор №{1}\n", n, cbr));
                            if (cbr > 6)
                            {
                                AddMessageAndUpdateTimer("Ошибка получения одной из частей лога!");
                                throw new Exception("Ошибка получения одной из частей лога!");
                            }
                        }
                        else
                        {
                            AddMessageAndUpdateTimer(String.Format("Ошибка получения (адрес:{0})\n", n));
                            AddMessageAndUpdateTimer(String.Format("<-- Размер пакета (слов): {0}\n", batchsize));

                            cbr = 0;
                        }
                    }
                    else
                    {
                        // Keeps only the data after the 3-byte header, advances n, resets the
                        // counter and doubles the batch back toward 120, logging the new size only
                        // while it is still below the cap.
                        outp.AddRange(array.GetRange(3, batchlen*2));
                        n += batchlen*2;
                        cbr = 0;
                        batchsize = batchsize * 2;
                        if (batchsize > 120)
                        {
                            batchsize = 120;
                        } else
                        {
                            AddMessageAndUpdateTimer(String.Format("--> Размер пакета (слов): {0}\n", batchsize));
                        }

                        // Integer percent of 3000 bytes, printed only when it changes; 1500 bytes
                        // gives 50.
                        int ppr1 = n*100/3000;
                        if (ppr1 != ppr)
                        {
                            AddMessageAndUpdateTimer(String.Format("{0}%\n", ppr1));
                            ppr = ppr1;
                        }
                    }
                } while (n < 3000);

                // Carriage returns are removed before conversion, so CRLF line ends turn into
                // single newlines in the text.
                outp.RemoveAll(s => s == 13);

                Logs = "";

                for (int i = 0; i < outp.Count; i++)
                {
                    // Printable ASCII 32..126 and newline are kept as characters; every other byte
                    // becomes two uppercase hex digits and a space, so byte 7 appears as "07 ".
                    if (outp[i] > 31 && outp[i] < 127 || outp[i] == 10)
                    {
                        Logs += (char)(outp[i]);
                    }
                    else
                    {
                        Logs += outp[i].ToString("x2").ToUpper() + " ";
                    }
                }

                Successfully = true;
            }
            catch (Exception ex)
            {
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }

        }

        /// <summary>
        /// Чтение журнала хронологии
        /// </summary>
        /// <returns></returns>
        private byte[] GetLogsBSK4()
        {
            // Reads the compressed log for the model range picked in worker_DoWork: a size from
            // two registers, then 8192-byte blocks and 1024-byte pieces, then decompression. It
            // returns the decoded bytes, or null after a cancel, a decode failure or an error, the
            // last with a message box.
            ModbusProvider modbus = _isServer ? MainWindow.server : MainWindow.Modbus;

            List<byte> array = new List<byte>();
            List<byte> arrayDearhiveLog = new List<byte>();

            int n = -1, np100 = 0, ni32 = 0;

            try
            {
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }

                // Two registers from 104 give the compressed size; a direct reply is 9 bytes and a
                // TCP-framed one 13, with data from offset 3 or 9.
                array = modbus.GetFunction(252, 3, 0, 104, 0, 2);
                if (worker.CancellationPending)
                    return null;

                if (array == null || array.Count != (modbus.isTCPAnswer ? 13 : 9))
                    CheckResponseAtModem(modbus);

                int at = modbus.isTCPAnswer ? 9 : 3;
                // The low word comes first: bytes 0x20, 0x00, 0x00, 0x01 give 0x2000 + 0x10000 =
                // 73728.
                n = (array[at] << 8) + array[at + 1] + (array[at + 2] << 24) + (array[at + 3] << 16);
                np100 = n;
                ni32 = 0;

                AddMessageAndUpdateTimer("Чтение лога из памяти модема...\n");
                // Whole 8192-byte blocks are fetched with mask 255 and block index ni32. For 20000
                // bytes, two blocks leave 3616; mask 7 then fetches three 1024-byte pieces leaving
                // 544, and mask 8 fetches one more piece of which 544 bytes are kept.
                while (n >= 8192)
                {
                    array = modbus.GetFunction202XPackage(2025, ni32, 255, 1024);
                    if (worker.CancellationPending)
                        return null;

                    if (array == null || array.Count != 8192)
                        CheckResponseAtModem(modbus);

                    arrayDearhiveLog.AddRange(array);
                    ni32++;
                    n -= 8192;

                    // Percent already read: with 20000 in total and 11808 left it shows 41 %.
                    AddMessageAndUpdateTimer(String.Concat(100 - n * 100 / np100, " %\n"));
                }

                if (n > 0)
                {
                    // Sets the low n1024pk bits, one per full 1024-byte piece left in the current
                    // block; the length check expects 1024 bytes per set bit.
                    int n1024pk = n / 1024;
                    int byte1024pk = 0;
                    for (int i = 0; i < n1024pk; i++)
                        byte1024pk |= (1 << i);

                    if (n1024pk > 0)
                    {
                        array = modbus.GetFunction202XPackage(2025, ni32, (byte)(byte1024pk), 1024);
                        if (worker.CancellationPending)
                            return null;

                        if (array == null || array.Count != n1024pk * 1024)
                            CheckResponseAtModem(modbus);
                        arrayDearhiveLog.AddRange(array.GetRange(0, n1024pk * 1024));
                        n -= n1024pk * (1024);

                        AddMessageAndUpdateTimer(String.Concat(100 - n * 100 / np100, " %\n"));
                    }

                    if (n != 0)
                    {
                        // The next bit alone selects the piece holding the tail, and only its
                        // first n bytes are kept.
                        byte1024pk = 1 << n1024pk;
                        array = modbus.GetFunction202XPackage(2025, ni32, (byte)byte1024pk, 1024);
                        if (worker.CancellationPending)
                            return null;

                        if (array == null || array.Count != 1024)
                            CheckResponseAtModem(modbus);
                        arrayDearhiveLog.AddRange(array.GetRange(0, n));
                        n = 0;
                    }
                }

                AddMessageAndUpdateTimer("Распаковка хронологии...\n");

                var buf = new BskDecompressChronologyBuffer(arrayDearhiveLog);
                // A decoding failure returns null without a message, leaving Successfully false.
                if (!buf.Decode()) return null;

                List<byte> listRtt = buf.Target();
                AddMessageAndUpdateTimer("\nOK\n");

                Successfully = true;
                return listRtt.ToArray();
            }
            catch
            {
                MyMessageBox.Show("Ошибка чтения хронологии.", "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
            return null;
        }

        #endregion

        #region Routines of Firmware

        private void Firmware()
        {
            // Uploads a firmware file in blocks, checks a checksum and restarts the modem as steps
            // 0, 1 and 2. Step and address are saved in MainWindow after each stage, so an
            // interrupted upload can resume; step 3 marks a finished upload or one that must start
            // again.
            ModbusProvider modbus = _isServer ? MainWindow.server : MainWindow.Modbus;
            
            try
            {
                AddMessageAndUpdateTimer(String.Format("Прошивка модема: {0}\n", _firmware));
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }

                // A file read error, or a file shorter than 256 bytes at the checksum step, ends
                // in the catch below with a message box.
                List<byte> array = new List<byte>(System.IO.File.ReadAllBytes(_firmware));

                // Largest block: 1024 bytes through the server, 240 directly; failures halve it,
                // never below 30.
                int ppr = _isServer ? 1024 : 240;

                int batchsize = ppr;

                int batchsize_new;

                int n = array.Count;
                int n1 = 0;
                int ppr1 = 0;
                int cbr = 0;
                int step = 0;
                List<byte> firmwareBlock;
                List<byte> response;

                // if phone not coincidential to current connection then forbid to firmware continuation
                if (MainWindow.SavedPhone.Equals(_phone))
                {
                    // if firmware file is not coincidential to current connection then forbid to firmware continuation
                    if ((MainWindow.SavedFirmware.Equals(_firmware)) && (MainWindow.SavedFirmwareStep != 3))
                    {
                        // if saving variables of long operation is in zero state then don't ask to user about firmware continuation
                        if ((MainWindow.SavedFirmwareStep != 0) || (MainWindow.SavedAddress != 0))
                        {
                            // Resume is offered only for the same modem number and file, an
                            // unfinished step, and a nonzero saved step or address; answering no
                            // keeps n1, ppr1 and step at zero, so the upload starts over.
                            if (MyMessageBox.Show("Вы хотите продолжить прошивку?\nИначе она будет запущена заново?", "Продолжить прошивку...", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                n1 = MainWindow.SavedAddress;
                                ppr1 = MainWindow.SavedPercentPrev;
                                step = MainWindow.SavedFirmwareStep;
                            }
                        }
                    }
                }

                // transfer of the firmware body
                if (step == 0)
                {
                    // Records which modem and file the saved progress belongs to before any block
                    // is sent.
                    MainWindow.SavedPhone = _phone;
                    MainWindow.SavedFirmware = _firmware;

                    AddMessageAndUpdateTimer(String.Format("<-> Размер передачи: {0}\n", batchsize));
                    do
                    {
                        // Sends the smaller of batchsize and the bytes left from offset n1; with
                        // 1000 bytes left and size 240, 240 are sent.
                        batchsize_new = n - n1;
                        if (batchsize_new >= batchsize)
                            batchsize_new = batchsize;

                        firmwareBlock = array.GetRange(n1, batchsize_new);

                        // Sub-command 0 carries a block and its file offset; the first argument is
                        // 2020 through the server and 1019 directly, and the later stages follow
                        // the same rule.
                        response = modbus.GetFunctionPackage1019(_isServer ? 2020 : 1019, 0, n1, firmwareBlock);
                        if (worker.CancellationPending)
                            return;
                        // A null reply halves the block; at the floor of 30 the counter climbs and
                        // the seventh failure in a row throws, leaving the saved address at the
                        // end of the last accepted block.
                        if (response == null)
                        {
                            batchsize = batchsize / 2;
                            if (batchsize < 30)
                            {
                                batchsize = 30;
                                cbr++;
                                AddMessageAndUpdateTimer(String.Format("Ошибка передачи (адрес:{0}). Повтор №{1}\n", n1, cbr));
                                if (cbr > 6)
                                {
                                    AddMessageAndUpdateTimer("Ошибка передачи одной из частей прошивки!");
                                    throw new Exception("Ошибка передачи одной из частей прошивки!");
                                }
                            }
                            else
                            {
                                AddMessageAndUpdateTimer(String.Format("Ошибка передачи (адрес:{0})\n", n1));
                                AddMessageAndUpdateTimer(String.Format("<-- Размер передачи: {0}\n", batchsize));

                                cbr = 0;
                            }
                        }
                        else
                        {
                            // Saved address and percent are updated after every accepted block, so
                            // a cancel or error resumes at the first unsent byte.
                            n1 += batchsize_new;
                            cbr = 0;
                            MainWindow.SavedPercentPrev = ppr1;
                            MainWindow.SavedAddress = n1;
                            batchsize = batchsize * 2;
                            if (batchsize > ppr)
                            {
                                batchsize = ppr;
                            } else
                            {
                                AddMessageAndUpdateTimer(String.Format("--> Размер передачи: {0}\n", batchsize));
                            }

                            // Integer percent of the file sent, printed when it changes: 24000 of
                            // 100000 bytes gives 24.
                            int ppr11 = n1 * 100 / n;
                            if (ppr11 != ppr1)
                            {
                                AddMessageAndUpdateTimer(String.Format("{0}%\n", (n1 * 100) / n));
                                ppr1 = ppr11;
                            }
                        }
                    } while (n1 < n);

                    // Stored both locally and in MainWindow, so this run goes on to the check and
                    // a later run skips the upload.
                    step = MainWindow.SavedFirmwareStep = 1;
                }

                // checking checksum
                if (step == 1)
                {
                    // File bytes 250 and 251 are matched crosswise against the two reply bytes
                    // read below after the checksum request.
                    firmwareBlock = array.GetRange(250, 2);
                    // The 32-bit value in file bytes 252..255 is assembled low byte first and sent
                    // with sub-command 1 and no data.
                    AddMessageAndUpdateTimer("Проверка контрольной суммы...");
                    
                    // block check sum
                    int crc = array[252] + (array[253] << 8) + (array[254] << 16) + (array[255] << 24);
                                                             
                    // var check block sum
                    response = modbus.GetFunctionPackage1019(_isServer ? 2020 : 1019, 1, crc , new List<byte>());
                    if (worker.CancellationPending) return;
                    // A null reply throws while the saved step is still 1, so a later run can
                    // retry the check without uploading again.
                    if (response == null)
                        throw new Exception("Ошибка передачи одной из частей прошивки!");

                    // the first check sum value
                    int resp1 = response[modbus.isTCPAnswer ? 13 : 7];

                    // the second check sum value
                    int resp2 = response[modbus.isTCPAnswer ? 14 : 8];

                    // if check sums unequal then error
                    if (firmwareBlock[0] != resp2 || firmwareBlock[1] != resp1) 
                    {
                        // full firmware repeat needed
                        MainWindow.SavedFirmwareStep = 3;
                        
                        // to determine the initial address of a package
                        MainWindow.SavedAddress = 0;

                        
                        // Step 3 with address 0 is saved before throwing, so the next run offers
                        // no resume and sends the whole file again.
                        throw new Exception("Неправильная CRC прошивки!");
                    }
                    // Checksum matched; saving step 2 means a later run only has to restart the
                    // modem.
                    step = MainWindow.SavedFirmwareStep = 2;
                }

                // restart
                if (step == 2)
                {
                    AddMessageAndUpdateTimer("Перезапуск модема...");
                    // Sub-command 2 restarts the modem; success marks the upload finished and
                    // clears the saved address.
                    response = modbus.GetFunctionPackage1019(_isServer ? 2020 : 1019, 2, 0, new List<byte>());
                    if (worker.CancellationPending)
                        return;
                    if (response == null)
                    {
                        throw new Exception("Ошибка перезапуска модема!");
                    }

                    MainWindow.SavedFirmwareStep = 3;

                    // to determine the initial address of a package
                    MainWindow.SavedAddress = 0;
                }
                // The cancel checks return earlier without reaching this line, so a cancelled
                // upload never counts as successful.
                Successfully = true;
            }
            catch (Exception ex)
            {
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
        }

        private void AcceptFirmware()
        {
            // Sends sub-command 3 with no data; any non-null reply counts as success, and a null
            // reply or an error shows a message.
            ModbusProvider modbus = _isServer ? MainWindow.server : MainWindow.Modbus;

            try
            {
                AddMessageAndUpdateTimer("Подтверждение прошивки модема...");
                List<byte> response = modbus.GetFunctionPackage1019(_isServer ? 2020 : 1019, 3, 0, new List<byte>());
                if (worker.CancellationPending)
                    return;
                if (response == null)
                {
                    throw new Exception("Ошибка подтверждения прошивки модема!");
                }
                Successfully = true;
            }
            catch (Exception ex)
            {
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
        }
        #endregion

        #region Write/Read Settings

        private void SaveModemSettings()
        {
            // Writes slices of Data back with multi-register writes, each starting at its first
            // byte index over two. Replies are only checked for being non-empty; a null or empty
            // one goes to CheckResponseAtModem, which throws, and the message box reports it.
            ModbusProvider modbus = _isServer ? MainWindow.server : MainWindow.Modbus;

            try
            {
                AddMessageAndUpdateTimer("Запись параметров модема");
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }

                List<byte> fromList = new List<byte>();
                List<byte> response = new List<byte>();

                // Bytes 20..51 are 32 bytes, written as 16 registers from register 10.
                for (int i = 20; i <= 51; i++)
                    fromList.Add(Data[i]);

                // The count byte is the slice length over two; every slice written here has an
                // even length.
                response = modbus.GetFunction(252, 16, 0, 10, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                AddMessageAndUpdateTimer(".");
                fromList.Clear();


                // 132 bytes from index 68 become 66 registers starting at 34.
                for (int i = 68; i <= 199; i++)
                    fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 34, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                AddMessageAndUpdateTimer(".");
                fromList.Clear();

                for (int i = 210; i <= 215; i++)
                    fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 105, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                AddMessageAndUpdateTimer(".");
                fromList.Clear();

                for (int i = 228; i <= 249; i++)
                    fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 114, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                AddMessageAndUpdateTimer(".");
                fromList.Clear();

                // 116 bytes from index 250 go to 58 registers from register 125.
                for (int i = 250; i <= 365; i++)
                    fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 125, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                AddMessageAndUpdateTimer(".");
                fromList.Clear();

                for (int i = 366; i <= 383; i++)
                    fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 183, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                AddMessageAndUpdateTimer(".");
                fromList.Clear();

                for (int i = 412; i <= 451; i++)
                    fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 206, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                AddMessageAndUpdateTimer(".");
                fromList.Clear();

                // записываем новые параметры SMS оповещения
                int upData = Data[52]*256 + Data[53];
                // Data bytes 52..53, read as a big-endian word, gate the extra block: at 510 or
                // more, bytes 594..693 go to the 50 registers at 0x3048 that GetModemSettings
                // reads last.
                if (upData >= 510)
                {
                    for (int i = 594; i <= 693; i++)
                        fromList.Add(Data[i]);

                    response = modbus.GetFunction(252, 16, 48, 72, 0, (byte) (fromList.Count/2), fromList.ToArray());
                    if (worker.CancellationPending) return;
                    if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                    AddMessageAndUpdateTimer(".");
                    fromList.Clear();
                }

                

                // Bytes 202..203 are register 101 and bytes 66..67 register 33; both are written
                // for every model.
                for (int i = 202; i <= 203; i++) fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 101, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);

                fromList.Clear();
                for (int i = 66; i <= 67; i++) fromList.Add(Data[i]);

                response = modbus.GetFunction(252, 16, 0, 33, 0, (byte) (fromList.Count/2), fromList.ToArray());
                if (worker.CancellationPending) return;
                if (response == null || response.Count == 0) CheckResponseAtModem(modbus);

                fromList.Clear();

                // при доп опции
                if (_adjuster.WithoutModem || _adjuster.SaveAll)
                {
                    // The extra writes use one single-register request per value, each a
                    // big-endian word from Data: bytes 0..1 to register 0, 56..57 to 28, 62..63 to
                    // 31 and 64..65 to 32.
                    if (_adjuster.ChangeInternalTemp)
                    {
                        AddMessageAndUpdateTimer(".");
                        // Bytes 0x01 and 0x2C give the value 300.
                        int val = Data[0]*256 + Data[1];
                        response = modbus.GetFunctionPackage(252, 6, 0, val);
                        if (worker.CancellationPending) return;
                        if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                    }

                    if (_adjuster.ChangeIdNum)
                    {
                        AddMessageAndUpdateTimer(".");
                        int val = Data[56]*256 + Data[57];
                        response = modbus.GetFunctionPackage(252, 6, 28, val);
                        if (worker.CancellationPending) return;
                        if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                    }

                    if (_adjuster.ChangeUbat)
                    {
                        AddMessageAndUpdateTimer(".");
                        int val = Data[62]*256 + Data[63];
                        response = modbus.GetFunctionPackage(252, 6, 31, val);
                        if (worker.CancellationPending) return;
                        if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                    }

                    if (_adjuster.ChangeUext)
                    {
                        AddMessageAndUpdateTimer(".");
                        int val = Data[64]*256 + Data[65];
                        response = modbus.GetFunctionPackage(252, 6, 32, val);
                        if (worker.CancellationPending) return;
                        if (response == null || response.Count == 0) CheckResponseAtModem(modbus);
                    }
                }

                AddMessageAndUpdateTimer(".\nOK\n");
                Successfully = true;
            }
            catch (Exception ex)
            {
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
        }

        private byte[] GetModemSettings()
        {
            // Reads four register ranges and joins their data into one 694-byte array: 100
            // registers from 0, 99 from 100, the first 98 of 99 from 199, and 50 from 0x3048. Byte
            // 2r thus holds register r up to register 296, and the last block starts at byte 594.
            ModbusProvider modbus = _isServer ? MainWindow.server : MainWindow.Modbus;

            try
            {
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }

                AddMessageAndUpdateTimer("Запрос параметров модема...\n");
                List<byte> array = new List<byte>();
                List<byte> from = new List<byte>();

                // Direct replies carry 5 framing bytes and TCP-framed ones 9, so 100 registers
                // arrive as 205 or 209 bytes with data from offset 3 or 9.
                array = modbus.GetFunction(252, 3, 0, 0, 0, 100);
                if (worker.CancellationPending) return null;
                if (array == null || array.Count != (modbus.isTCPAnswer ? 209 : 205)) CheckResponseAtModem(modbus);
                from.AddRange(array.GetRange(modbus.isTCPAnswer ? 9 : 3, 200));

                array = modbus.GetFunction(252, 3, 0, 100, 0, 99);
                if (worker.CancellationPending) return null;
                if (array == null || array.Count != (modbus.isTCPAnswer ? 207 : 203)) CheckResponseAtModem(modbus);
                from.AddRange(array.GetRange(modbus.isTCPAnswer ? 9 : 3, 198));

                array = modbus.GetFunction(252, 3, 0, 199, 0, 99);
                if (worker.CancellationPending) return null;
                if (array == null || array.Count != (modbus.isTCPAnswer ? 207 : 203)) CheckResponseAtModem(modbus);
                from.AddRange(array.GetRange(modbus.isTCPAnswer ? 9 : 3, 196)); // регистр 297 не используется: белый список с Data[594]

                array = modbus.GetFunction(252, 3, 48, 72, 0, 50);
                if (worker.CancellationPending) return null;
                if (array == null || array.Count != (modbus.isTCPAnswer ? 109 : 105)) CheckResponseAtModem(modbus);
                from.AddRange(array.GetRange(modbus.isTCPAnswer ? 9 : 3, 100));

                AddMessageAndUpdateTimer("OK\n");
                Successfully = true;

                return from.ToArray();
            }
            catch (Exception ex)
            {
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
            // Errors show a message and return null, which RunWorkerCompleted turns into a null
            // Data.
            return null;
        }
        #endregion

        #region Routines of Event Logs Reading

        /// <summary>
        /// Чтение устройством контроллера по адресу modadr с функцией функция
        /// начиная с адреса adr эти параметры заложены в пакет посылки
        /// количество байт для получения параметра quantity
        /// метод активируется по нажатию кнопки Chitat
        /// </summary>
        /// <param name="idstation"></param>
        /// <param name="function"></param>
        /// <param name="adr"></param>
        /// <param name="quantity"></param>
        private List<byte> GetFunction2B(byte idstation, byte function, int adr, int quantity)
        {
            // Reads quantity registers from adr in chunks of 120 and returns only the data bytes.
            // The final request asks for one register more than remain: for 300 registers it sends
            // 120, 120 and 61, returning 602 bytes. A cancel returns null.
            ModbusProvider modbus = _isServer ? MainWindow.server : MainWindow.Modbus;

            List<byte> array = new List<byte>();
            List<byte> retValue = new List<byte>();

            while (quantity > 120)
            {
                array = modbus.GetFunction(idstation, function, (byte)((adr >> 8) & 255), (byte)(adr & 255), 0, 120);
                if (worker.CancellationPending)
                    return null;

                // Offsets follow _isServer here, not isTCPAnswer: 9 header bytes through the
                // server, 3 directly.
                if (array == null || array.Count != (_isServer ? 120 * 2 + 9 : 120 * 2 + 5))
                    CheckResponseAtModem(modbus);

                retValue.AddRange(_isServer ? array.GetRange(9, 240) : array.GetRange(3, 240));
                adr += 120;
                quantity -= 120;
            }
            quantity += 1;
            // The loop leaves at most 120, so the count plus one still fits the length byte.
            array = modbus.GetFunction(idstation, function, (byte)((adr >> 8) & 255), (byte)(adr & 255), 0, (byte)quantity);
            if (worker.CancellationPending)
                return null;

            if (array == null || array.Count != (_isServer ? quantity * 2 + 9 : quantity * 2 + 5))
                CheckResponseAtModem(modbus);

            retValue.AddRange(_isServer ? array.GetRange(9, quantity * 2) : array.GetRange(3, quantity * 2));

            return retValue;
        }

        /// <summary>
        /// Builds a 256-byte header of controller data and two register reads, then reads record
        /// files one by one with Modbus function 0x14 (read file record), 256 registers per file,
        /// and returns all bytes. The position reached is kept in MainWindow's Saved* fields on
        /// cancel or error so a later call can resume.
        /// </summary>
        private byte[] GetEventLog()
        {
            ModbusProvider modbus = _isServer ? MainWindow.server : MainWindow.Modbus;

            List<byte> array = new List<byte>();
            List<byte> outp = new List<byte>();

            // n is the file number, nrr the record offset in it, batchlen the records of that file
            // still unread, ppr the percent shown and cbr the number of files.
            int n = 0;
            int ppr = 0;
            byte nrr = 0;
            int cbr = 0;
            int batchlen = 256;

            try
            {
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }

                AddMessageAndUpdateTimer("Чтение информации о контроллере...");
                // A nonzero saved file number offers to resume; answering no keeps n at 0, so the
                // header is rebuilt from scratch.
                if (MainWindow.SavedEventLogFile != 0)
                    if (MyMessageBox.Show("Вы хотите продолжить чтение журнала хронологии?\nВ ином случае он начнет считываться заново.", "Чтение хронологии...", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        n = MainWindow.SavedEventLogFile;
                        outp = MainWindow.SavedEventLog;
                        nrr = MainWindow.SavedRecordAdress;
                        batchlen = MainWindow.SavedQuantityRecord;
                        ppr = MainWindow.SavedPercent;
                        cbr = MainWindow.SavedQuantityFiles;
                    }

                // Header layout: 4 zero bytes, 48 and 36 bytes from two controller reads, 4 zero
                // bytes, 8 more bytes, then zero padding up to 256.
                if (n == 0)
                {
                    for (int i = 0; i < 4; i++)
                        outp.Add(0);

                    array = modbus.GetFunction2BPart2Package(idStation);
                    if (worker.CancellationPending)
                        return null;

                    // These replies have 10 framing bytes directly or 14 through the server, with
                    // data from offset 8 or 14.
                    if (array == null || array.Count != (_isServer ? 48 + 14 : 48 + 10))
                        CheckResponseAtModem(modbus);

                    outp.AddRange(_isServer ? array.GetRange(14, 48) : array.GetRange(8, 48));

                    array = modbus.GetFunction2BPart1Package(idStation);
                    if (worker.CancellationPending)
                        return null;

                    if (array == null || array.Count != (_isServer ? 36 + 14 : 36 + 10))
                        CheckResponseAtModem(modbus);

                    outp.AddRange(_isServer ? array.GetRange(14, 36) : array.GetRange(8, 36));

                    for (int i = 0; i < 4; i++)
                        outp.Add(0);

                    array = modbus.GetFunction2BPart3Package(idStation);
                    if (worker.CancellationPending)
                        return null;

                    if (array == null || array.Count != (_isServer ? 8 + 14 : 8 + 10))
                        CheckResponseAtModem(modbus);

                    outp.AddRange(_isServer ? array.GetRange(14, 8) : array.GetRange(8, 8));

                    for (int i = outp.ToArray().Length; i < 256; i++)
                        outp.Add(0);

                    // Header words 9 and 11 give start and count for a function 4 read, and words
                    // 3 and 5 for a function 3 read; both results follow the header.
                    outp.AddRange(GetFunction2B(idStation, 4, outp[2*9] * 256 + outp[2*9 + 1], outp[2*11] * 256 + outp[2*11 + 1]));
                    outp.AddRange(GetFunction2B(idStation, 3, outp[2*3] * 256 + outp[2*3 + 1], outp[2*5] * 256 + outp[2*5 + 1]));

                    // Header word 47 is the file count; it is saved at once so a resumed run knows
                    // where to stop.
                    cbr = outp[47 * 2] * 256 + outp[(47 * 2) + 1];
                    MainWindow.SavedQuantityFiles = cbr;
                }
                AddMessageAndUpdateTimer("\nЧтение журнала событий...\n");

                while (n < cbr)
                {
                    // From record 0 a file takes two 120-record reads, leaving 16 records at
                    // offset 240.
                    while (batchlen >= 120)
                    {
                        // One sub-request of 7 bytes: reference type 6, file n, record offset nrr
                        // and length 120, with nrr sent as a single byte.
                        array = modbus.GetFunction14(idStation, 0x14, 0x07, 0x06, (byte)((n >> 8) & 255), (byte)((n) & 255), 0x00, nrr, 0x00, (byte)120);
                        if (worker.CancellationPending)
                        {
                            MainWindow.SavedEventLogFile = n;
                            MainWindow.SavedEventLog = outp;
                            MainWindow.SavedRecordAdress = nrr;
                            MainWindow.SavedQuantityRecord = batchlen;
                            MainWindow.SavedPercent = ppr;
                            return null;
                        }
                        // A direct reply is 7 framing bytes plus 240 data bytes, 11 plus 240
                        // through the server.
                        if (array == null || array.Count != (_isServer ? 11 + 120 * 2 : 7 + 120 * 2))
                            CheckResponseAtModem(modbus);

                        outp.AddRange(_isServer ? array.GetRange(11, 240) : array.GetRange(5, 240));
                        nrr += 120;

                        batchlen -= 120;
                    }

                    // The last file's tail is read on its own and ends the loop.
                    if (n + 1 == cbr)
                    {
                        array = modbus.GetFunction14(idStation, 0x14, 0x07, 0x06, (byte)((n >> 8) & 255), (byte)((n) & 255), 0x00, nrr, 0x00, (byte)batchlen);
                        if (worker.CancellationPending)
                        {
                            MainWindow.SavedEventLogFile = n;
                            MainWindow.SavedEventLog = outp;
                            MainWindow.SavedRecordAdress = nrr;
                            MainWindow.SavedQuantityRecord = batchlen;
                            MainWindow.SavedPercent = ppr;
                            return null;
                        }
                        if (array == null || array.Count != (_isServer ? 11 + batchlen * 2 : 7 + batchlen * 2))
                            CheckResponseAtModem(modbus);

                        outp.AddRange(_isServer ? array.GetRange(11, batchlen * 2) : array.GetRange(5, batchlen * 2));
                        break;
                    }

                    if (batchlen != 0)
                    {
                        // The tail of file n and the head of file n+1 share one request with two
                        // sub-requests totalling 120 records; n is incremented inside the argument
                        // list. With 16 records left at 240 it asks for 16 from file n and 104
                        // from record 0 of file n+1.
                        array = modbus.GetFunction14(idStation, 0x14, 0x0E, 0x06, (byte)((n >> 8) & 255), (byte)((n) & 255), 0x00, nrr, 0x00, (byte)batchlen, 0x06, (byte)((++n >> 8) & 255), (byte)((n) & 255), 0x00, 0x00, 0x00, (byte)(120 - batchlen));
                        if (worker.CancellationPending)
                        {
                            // n was already incremented for the second sub-request, so the file
                            // saved for resuming is n - 1.
                            MainWindow.SavedEventLogFile = n - 1;
                            MainWindow.SavedEventLog = outp;
                            MainWindow.SavedRecordAdress = nrr;
                            MainWindow.SavedQuantityRecord = batchlen;
                            MainWindow.SavedPercent = ppr;
                            return null;
                        }
                        // The two sub-responses carry 242 bytes: the first part's data starts at
                        // 5, and the second's starts 2 bytes after the first part ends.
                        if (array == null || array.Count != (_isServer ? 11 + 242 : 7 + 242))
                            CheckResponseAtModem(modbus);

                        outp.AddRange(_isServer ? array.GetRange(11, batchlen * 2) : array.GetRange(5, batchlen * 2));
                        outp.AddRange(_isServer ? array.GetRange(13 + batchlen * 2, (120 - batchlen) * 2) : array.GetRange(7 + batchlen * 2, (120 - batchlen) * 2));

                        // The next file continues after the records already taken: with 104 taken,
                        // nrr becomes 104 and batchlen 152.
                        nrr = (byte)(120 - batchlen);
                        batchlen = 256 - nrr;
                    }
                    else
                    {
                        // A file that ended exactly on a 120-record boundary moves to the next
                        // file from record 0.
                        n += 1;
                        nrr = 0;
                        batchlen = 256;
                    }

                    // n advances once per pass, so 2 percent is added once for each file number
                    // that is a multiple of 41.
                    if (n % 41 == 0)
                    {
                        AddMessageAndUpdateTimer(String.Concat((ppr += 2), " %\n"));
                    }
                }

                AddMessageAndUpdateTimer("\nOK\n");
                Successfully = true;

                // A finished read clears the resume state, so the next call starts from the header
                // again.
                MainWindow.SavedEventLogFile = 0;
                MainWindow.SavedEventLog = new List<byte>();
                MainWindow.SavedRecordAdress = 0;
                MainWindow.SavedQuantityRecord = 0;
                MainWindow.SavedQuantityFiles = 0;
                MainWindow.SavedPercent = 0;

                return outp.ToArray();
            }
            catch (Exception ex)
            {
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
            // When fewer than 120 records of the file remained, the combined request may already
            // have moved n forward, so n - 1 is stored; otherwise n.
            MainWindow.SavedEventLogFile = batchlen < 120 ? n-1 : n;
            MainWindow.SavedEventLog = outp;
            MainWindow.SavedRecordAdress = nrr;
            MainWindow.SavedQuantityRecord = batchlen;
            MainWindow.SavedPercent = ppr;
            return null;
        }

        /// <summary>
        /// Has the controller build a compressed archive, waits for it, downloads it like
        /// GetLogsBSK4 and decompresses it, then splices it around a fresh header and register
        /// read. Resume state lives in the SavedArchive* fields, where a size of -1 means nothing
        /// to resume.
        /// </summary>
        private byte[] GetArchiveEventLog()
        {
            ModbusProvider modbus =  _isServer ? MainWindow.server : MainWindow.Modbus;

            List<byte> array = new List<byte>();
            List<byte> outp = new List<byte>();

            int n = -1, np100 = 0, ni32 = 0;

            try
            {
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }
                // Answering yes restores size left, total size, block index and bytes read, so the
                // archive and wait steps below are skipped.
                if (MainWindow.SavedArchiveEventLogSize > -1)
                    if (MyMessageBox.Show("Вы хотите продолжить чтение журнала хронологии?\nВ ином случае он начнет считываться заново.", "Чтение хронологии...", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        n = MainWindow.SavedArchiveEventLogSize;
                        np100 = MainWindow.SavedArchiveEventLogFullSize;
                        ni32 = MainWindow.SavedBlockId;
                        outp = MainWindow.SavedArchiveEventLog;
                    }

                if (n == -1)
                {
                    // The archive command uses 2013 through the server and 1013 directly; its
                    // reply is 9 bytes directly and 8 or 12 through the server, by framing.
                    array = modbus.GetFunctionPackage1013(_isServer ? 2013 : 1013, idStation, 2);
                    if (worker.CancellationPending) return null;
                    if (array == null || array.Count != (_isServer ? (modbus.isTCPAnswer ? 12 : 8) : 9)) CheckResponseAtModem(modbus);

                    AddMessageAndUpdateTimer("Архивация хронологии...\n");

                    /* Ожидание конца архивации и вычисление количества байт для дальнейших действий */
                    int bytenm = 0;
                    // After a one-second pause, register 8 is polled every five seconds until bit
                    // 4 (value 16) is set; through the server a bad reply throws, while directly a
                    // null reply is ignored and polling goes on.
                    System.Threading.Thread.Sleep(1000);
                    while ((bytenm & 16) != 16)
                    {
                        array = modbus.GetFunction(252, 3, 0, 8, 0, 1);
                        if (worker.CancellationPending) return null;
                        if (_isServer)
                        {
                            if (array == null || array.Count != (modbus.isTCPAnswer ? 11 : 7)) CheckResponseAtModem(modbus);
                            bytenm = ((array[modbus.isTCPAnswer ? 9 : 3]*256 + array[modbus.isTCPAnswer ? 10 : 4]) & 16);
                            System.Threading.Thread.Sleep(5000);
                        }
                        else
                        {
                            if (array != null)
                                bytenm = ((array[3]*256 + array[4]) & 16);
                            System.Threading.Thread.Sleep(5000);
                        }
                    }

                    // The archive size comes from two registers at 102, low word first, as in
                    // GetLogsBSK4.
                    array = modbus.GetFunction(252, 3, 0, 102, 0, 2);
                    if (worker.CancellationPending) return null;
                    if (array == null || array.Count != (modbus.isTCPAnswer ? 13 : 9)) CheckResponseAtModem(modbus);

                    int at = modbus.isTCPAnswer ? 9 : 3;
                    n = (array[at] << 8) + array[at + 1] + (array[at + 2] << 24) + (array[at + 3] << 16);
                    np100 = n;
                    ni32 = 0;
                    MainWindow.SavedArchiveEventLogSize = n;
                    MainWindow.SavedArchiveEventLogFullSize = np100;
                    MainWindow.SavedBlockId = ni32;
                }
                AddMessageAndUpdateTimer("Чтение хронологии из памяти модема...\n");
                while (n >= 8192)
                {
                    // Block reads use 2023 through the server and 1018 directly, otherwise as in
                    // GetLogsBSK4; every cancel point saves the position before returning.
                    array = modbus.GetFunction202XPackage(_isServer ? 2023 : 1018, ni32, 255, 1024);
                    if (worker.CancellationPending)
                    {
                        MainWindow.SavedArchiveEventLogSize = n;
                        MainWindow.SavedArchiveEventLogFullSize = np100;
                        MainWindow.SavedBlockId = ni32;
                        MainWindow.SavedArchiveEventLog = outp;
                        return null;
                    }

                    if (array == null || array.Count != (8192)) CheckResponseAtModem(modbus);

                    outp.AddRange(array);
                    ni32++;
                    n -= (8192);

                    AddMessageAndUpdateTimer(String.Concat(100 - n * 100 / np100, " %\n"));
                }

                if (n > 0)
                {
                    int n1024pk = n / 1024;
                    int byte1024pk = 0;
                    for (int i = 0; i < n1024pk; i++) byte1024pk |= (1 << i);

                    if (n1024pk > 0)
                    {
                        array = modbus.GetFunction202XPackage(_isServer ? 2023 : 1018, ni32, (byte) (byte1024pk), 1024);
                        if (worker.CancellationPending)
                        {
                            MainWindow.SavedArchiveEventLogSize = n;
                            MainWindow.SavedArchiveEventLogFullSize = np100;
                            MainWindow.SavedBlockId = ni32;
                            MainWindow.SavedArchiveEventLog = outp;
                            return null;
                        }
                        if (array == null || array.Count != n1024pk*1024) CheckResponseAtModem(modbus);
                        outp.AddRange(array.GetRange(0, n1024pk*1024));
                        n -= n1024pk*(1024);

                        AddMessageAndUpdateTimer(String.Concat(100 - n*100/np100, " %\n"));
                    }

                    if (n != 0)
                    {
                        byte1024pk = 1 << n1024pk;
                        array = modbus.GetFunction202XPackage(_isServer ? 2023 : 1018, ni32, (byte) byte1024pk, 1024);

                        if (worker.CancellationPending)
                        {
                            MainWindow.SavedArchiveEventLogSize = n;
                            MainWindow.SavedArchiveEventLogFullSize = np100;
                            MainWindow.SavedBlockId = ni32;
                            MainWindow.SavedArchiveEventLog = outp;
                            return null;
                        }

                        if (array == null || array.Count != 1024) CheckResponseAtModem(modbus);
                        outp.AddRange(array.GetRange(0, n));
                        n = 0;
                    }
                }
                // The downloaded bytes feed the decompressor and also stand as the resume buffer
                // with size 0.
                MainWindow.SavedDearchiveEventLog = outp;
                MainWindow.SavedArchiveEventLogSize = n;
                MainWindow.SavedArchiveEventLogFullSize = np100;
                MainWindow.SavedBlockId = ni32;
                MainWindow.SavedArchiveEventLog = outp;


                /* Разархивация журнала событий хранения */
                AddMessageAndUpdateTimer("Распаковка хронологии...\n");
                var buf = new BskDecompressChronologyBuffer(MainWindow.SavedDearchiveEventLog);
                // On a decode failure the saved size is already 0, so a resumed run skips the
                // download and goes straight to decompression.
                if (!buf.Decode()) return null;

                List<byte> listRtt = buf.Target();
                outp = new List<byte>();

                /* Чтение первичных данных */
                AddMessageAndUpdateTimer("Чтение уставок контроллера...\n");
                // The header is built exactly as in GetEventLog.
                for (int i = 0; i < 4; i++) outp.Add(0);

                array = modbus.GetFunction2BPart2Package(idStation);
                if (worker.CancellationPending) return null;
                if (array == null || array.Count != (_isServer ? 48 + 14 : 48 + 10)) CheckResponseAtModem(modbus);

                outp.AddRange(_isServer ? array.GetRange(14, 48) : array.GetRange(8, 48));

                array = modbus.GetFunction2BPart1Package(idStation);
                if (worker.CancellationPending) return null;
                if (array == null || array.Count != (_isServer ? 36 + 14 : 36 + 10)) CheckResponseAtModem(modbus);

                outp.AddRange(_isServer ? array.GetRange(14, 36) : array.GetRange(8, 36));

                for (int i = 0; i < 4; i++) outp.Add(0);

                array = modbus.GetFunction2BPart3Package(idStation);
                if (worker.CancellationPending) return null;
                if (array == null || array.Count != (_isServer ? 8 + 14 : 8 + 10)) CheckResponseAtModem(modbus);

                outp.AddRange(_isServer ? array.GetRange(14, 8) : array.GetRange(8, 8));

                // The decompressed data is split at header word 11 times two plus two bytes: with
                // word 11 = 100, the first 202 bytes go before a fresh function 3 read of words 3
                // and 5, and the rest after it.
                for (int i = outp.ToArray().Length; i < 256; i++) outp.Add(0);

                /* Присоединяем к общему потоку настройки и журналы фиксации */
                outp.AddRange((listRtt.GetRange(0, (outp[11 * 2]*256 + outp[(11 * 2) + 1])*2 + 2)));
                outp.AddRange(GetFunction2B(idStation, 3, outp[2 * 3] * 256 + outp[2 * 3 + 1], outp[2 * 5] * 256 + outp[2 * 5 + 1]));
                outp.AddRange((listRtt.GetRange
                    ((outp[11*2]*256 + outp[11*2 + 1])*2 + 2,
                        listRtt.Count - (outp[11*2]*256 + outp[(11*2) + 1])*2 - 2)));

                AddMessageAndUpdateTimer("\nOK\n");
                Successfully = true;

                // Success clears the resume state so the next call archives again.
                MainWindow.SavedArchiveEventLogSize = -1;
                MainWindow.SavedArchiveEventLogFullSize = 0;
                MainWindow.SavedBlockId = 0;
                MainWindow.SavedArchiveEventLog = new List<byte>();
                MainWindow.SavedDearchiveEventLog = new List<byte>();

                return outp.ToArray();
            }
            catch
            {
                MyMessageBox.Show("Ошибка чтения хронологии.", "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
            // After an exception the position reached is saved for the resume prompt.
            MainWindow.SavedArchiveEventLogSize = n;
            MainWindow.SavedArchiveEventLogFullSize = np100;
            MainWindow.SavedBlockId = ni32;
            MainWindow.SavedArchiveEventLog = outp;
            return null;
        }
        #endregion

        #region firmware
        /// <summary>
        /// Lets the server update the modem's firmware: it asks whether a newer version exists,
        /// then follows five-byte status messages. Only the finish message sets Successfully; an
        /// error message, a bad message or an exception leaves it false.
        /// </summary>
        private void CheckFirmware()
        {
            ModbusServer modbus = MainWindow.server;

            List<byte> response = new List<byte>();
            List<byte> array = new List<byte>();

            string rsp = "";

            int cbr = 0;
            Successfully = false;
            AddMessageAndUpdateTimer("Проверка новой версии прошивки модема...\n");
            try
            {
                if (modbus.CheckFirmware())
                {

                    if (MyMessageBox.Show("Обнаружена новая версия прошивки. Обновить?", "Обновление версии модема...", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        AddMessageAndUpdateTimer("Прошивка модема...\n");
                        
                        // A two-character reply gives the starting count; a leading zero keeps
                        // only the second digit, so "07" gives 7 and "12" gives 12.
                        response = modbus.GetResponseFirmware(2);

                        rsp = System.Text.Encoding.ASCII.GetString(response.ToArray());

                        if (rsp.StartsWith("0"))
                            cbr = int.Parse(rsp.Substring(1, 1));
                        else
                            cbr = int.Parse(rsp);

                        modbus.FirmwareByServer();

                        // Each +STEP message adds one to the count and reports it as a percent;
                        // five-byte messages matching none of the three keys are skipped and the
                        // wait goes on.
                        while (true)
                        {
                            response = modbus.GetResponseFirmware(5);

                            // On cancel the server is told to stop the update before returning.
                            if (worker.CancellationPending)
                            {
                                modbus.StopFirmwareByServer();
                                return;
                            }

                            rsp = response == null ? "" : System.Text.Encoding.ASCII.GetString(response.ToArray());
                            

                            // A missing or wrongly sized message ends the loop with Successfully
                            // still false.
                            if (response == null || response.Count != 5)
                            {
                                AddMessageAndUpdateTimer("Ошибка при прошивке модема\n");
                                break;
                            }
                            else if (rsp.Contains("+STEP"))
                            {
                                AddMessageAndUpdateTimer(String.Format("{0}%\n", ++cbr));
                            }
                            else if (rsp.Contains("XCPTN"))
                            {
                                MyMessageBox.Show("Ошибка при прошивке модема!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                Successfully = false;
                                break;
                            }
                            else if (rsp.Contains("FNLLY"))
                            {
                                MyMessageBox.Show("Версия прошивки модема успешно обновлена.", "Успешно", MessageBoxButton.OK);
                                Successfully = true;
                                break;
                            }
                        }
                    } else
                    {
                        // Answering no tells the server to stop the update.
                        modbus.StopFirmwareByServer();
                    }
                }
                else
                {
                    MyMessageBox.Show("Установлена актуальная версия прошивки.", "Обновление версии модема...", MessageBoxButton.OK, MessageBoxImage.Question);
                }
            }
            catch (Exception)
            {
                MyMessageBox.Show("Ошибка в процессе прошивки.", "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
        }
        #endregion

        #region routines of statemachine

        /// <summary>
        /// Разъединение с модемом
        /// </summary>
        private void Disconnect()
        {
            // Hangs up as a normal action, reporting through the worker.
            Disconnect(false);
        }

        /// <summary>
        /// Hangs up the direct GSM session, or without the modem just reopens the port. With
        /// isCanceled true it runs from RunWorkerCompleted, so text goes straight to the progress
        /// handler. Errors only set Successfully false and show no message.
        /// </summary>
        private void Disconnect(bool isCanceled)
        {
            ModbusGsm modbus = MainWindow.Modbus;
            try
            {
                if (_adjuster.WithoutModem)
                {
                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);
                }
                else
                {
                    string text = "";
                    AddMessage(isCanceled, "Разъединение сессии с модемом...\n");
                    // Only after switching back to command mode succeeds is the disconnect command
                    // sent and its reply awaited; each step's text is reported and cleared.
                    if (modbus.GSMCommandSwitchToCommandMode(ref text))
                    {
                        AddMessage(isCanceled, ref text);
                        modbus.GSMCommandDisconnect(ref text);
                        AddMessage(isCanceled, ref text);
                        modbus.GSMGetCommandResponse(ref text, GsmTimeout.COMMAND_WAIT, ModbusGsm.GsmMsgOkerr);
                        AddMessage(isCanceled, ref text);
                    }
                    AddMessage(isCanceled, ref text);
                }
                // Set whenever no exception arose, including when the switch to command mode
                // returned false.
                Successfully = true;
            }
            catch (Exception)
            {
                Successfully = false;
            }
        }

        /// <summary>
        /// Перезагрузка модема
        /// </summary>
        private void Reset()
        {
            // Restarts the terminal by pulsing DTR on a freshly opened port, then checks for the
            // reset message; finally closes the port on every path, including the early return
            // without the modem.
            ModbusGsm modbus = MainWindow.Modbus;
            try
            {
                try
                {
                    if (_adjuster.WithoutModem) return;

                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);

                    AddMessageAndUpdateTimer("Перезапуск терминала...\n");
                    // Nine low-then-high DTR pulses of 200 ms each take about 3.6 seconds.
                    for (int i = 0; i < 9; i++)
                    {
                        modbus.Port.DtrEnable = false;
                        Thread.Sleep(200);
                        modbus.Port.DtrEnable = true;
                        Thread.Sleep(200);
                    }

                    // Проверка перезагрузки модема.
                    string text = "";

                    modbus.GSMCheckReset(ref text);

                    // Only the first reset message marks success; otherwise Successfully stays
                    // false.
                    if (text.Contains(ModbusGsm.GsmMsgReset[0]))
                    {
                        AddMessage(ModbusGsm.GsmMsgReset[0]);
                        Successfully = true;
                    }

                }
                catch (Exception ex)
                {
                    MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Successfully = false;
                    return;
                }
            }
            finally
            {
                modbus.Disconnect();
            }
        }



        /// <summary>
        /// Отправка SMS
        /// </summary>
        private void SendSMS()
        {
            // Sends each text in _listOfSms over a freshly opened port, in order, and stops at the
            // first failure; the error is added to the log and shown in a message box.
            ModbusGsm modbus = MainWindow.Modbus;

            int number = 1;
            try
            {
                if (modbus.IsOpen)
                    modbus.Disconnect();
                modbus.Connect(_port, _baudrate);

                String text = "";
                // The format command is sent with argument 0, and texts are sent only if its reply
                // check succeeds.
                modbus.GSMSendATCMGF(0);
                if (modbus.GSMGetCommandResponse(ref text, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr))
                    foreach (string smsText in _listOfSms)
                    {
                        AddMessage("Сообщение №" + number + " в процессе... ");

                        // A one-second pause separates messages after the first.
                        if (number > 1) System.Threading.Thread.Sleep(1000);

                        int n = smsText.Length;
                        byte[] from = new byte[n];
                        for (int i = 0; i < n; i++)
                        {
                            from[i] = Convert.ToByte(smsText[i]);
                        }

                        // The length sent with the send command is half the text length minus one;
                        // a 40-character text gives 19.
                        byte dataByteCount = (byte)(smsText.Length / 2 - 1);
                        modbus.GSMSendATCMGS(dataByteCount);
                        // Data bytes are written only after the send command's reply check
                        // succeeds; a failure at either stage sends a cancel and throws.
                        if (modbus.GSMGetCommandResponseForSendSMS(ref text, GsmTimeout.SEND))
                        {
                            modbus.GSMSendSMSData(from);
                            if (!modbus.GSMGetCommandResponse(ref text, GsmTimeout.SEND, ModbusGsm.GsmMsgOkerr))
                            {
                                modbus.GSMSendCancel();
                                throw new Exception("Сообщение не послано.\nПопробуйте снова\n\n");
                            }
                        }
                        else
                        {
                            modbus.GSMSendCancel();
                            throw new Exception("Сообщение не послано.\nПопробуйте снова\n\n");
                        }
                        AddMessage("отправлено\n");
                        number++;
                    }
                else
                {
                    throw new Exception("Сообщение не послано.\nПопробуйте снова\n\n");
                }
                Successfully = true;
            }
            catch (Exception ex)
            {
                AddMessage(ex.Message);
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                Successfully = false;
            }
        }

        /// <summary>
        /// Установить соединение с модемом
        /// </summary>
        private void Connect(bool isShowMessages)
        {
            // Opens the port and dials, reporting each command's text. Through the server only the
            // voice-call reply is needed; directly the controller version is read and values below
            // 305 are refused. Failures set Successfully false and show a message only when
            // isShowMessages is true.
            ModbusGsm modbus = MainWindow.Modbus;
            try
            {
                try
                {
                    ModbusGsm.ControllerVervion = "";

                    if (modbus.IsOpen)
                        modbus.Disconnect();
                    modbus.Connect(_port, _baudrate);

                    String text = "";
                    // Echo is turned off and the modem must answer within the MODEM_AT timeout
                    // before anything is dialed.
                    modbus.GSMCommandEcho(ref text, false);
                    if (worker.CancellationPending)
                        return;

                    AddMessage(ref text);
                    if (modbus.GSMGetCommandResponse(ref text, GsmTimeout.MODEM_AT, ModbusGsm.GsmMsgOkerr))
                    {
                        if (_is2G && !_isServer) // USE 2G mode if selected
                        {
                            modbus.GSMCommandCops(ref text); // AT+COPS=1,2,"25002"
                            if (worker.CancellationPending)
                                return;
                            AddMessage(ref text);
                            modbus.GSMGetCommandResponse(ref text, GsmTimeout.MODEM_COPS, ModbusGsm.GsmMsgOkerr);
                        }

                        AddMessage(ref text);
                        modbus.GSMCommandDialing(ref text, _phone, _isServer);
                        if (worker.CancellationPending)
                            return;
                        AddMessage(ref text);

                        // Through the server the call needs the voice-dial reply; directly the
                        // data-dial reply is required.
                        if (_isServer)
                        {
                            if (modbus.GSMGetCommandResponse(ref text, GsmTimeout.MODEM_DIALING, ModbusGsm.GsmMsgVoiceDial))
                            {
                                AddMessage(ref text);
                                if (worker.CancellationPending) return;

                                Successfully = true;
                            }
                            else
                            {
                                AddMessage(ref text);
                                throw new Exception("Невозможно дозвониться до модема!");
                            }
                        }
                        else
                        {
                            if (modbus.GSMGetCommandResponse(ref text, GsmTimeout.MODEM_DIALING, ModbusGsm.GsmMsgDial))
                            {
                                AddMessage(ref text);
                                if (worker.CancellationPending) return;

                                // выдержка для регистрации модема в сети данных
                                var watch = new Stopwatch();
                                // A 1.5-second busy wait on the worker thread precedes the first
                                // register read; no cancel check happens during it.
                                watch.Start();
                                do { } while (watch.ElapsedMilliseconds < 1500);
                                watch.Stop();

                                // проверка версии контроллера, установившего соединение
                                List<byte> array = new List<byte>();

                                // Register 26 is read in the direct reply layout with its value at
                                // bytes 3 and 4; bytes 0x01 and 0x31 give 305, the lowest value
                                // accepted.
                                array = modbus.GetFunction(252, 3, 0, 26, 0, 1);

                                if (worker.CancellationPending) return;
                                if (array != null && array.Count > 0)
                                {
                                    int val = array[3] * 256 + array[4];
                                    if (val < 305)
                                    {
                                        AddMessage("Неправильная версия модема. Для работы нужна v3.05");
                                        throw new ModemException("Неправильная версия модема. Для работы нужна v3.05!");
                                    }
                                }
                                else
                                {
                                    AddMessage("Невозможно считать версию модема!");
                                    throw new ModemException("Невозможно считать версию модема!");
                                }
                            }
                            else
                            {
                                AddMessage(ref text);
                                throw new Exception("Невозможно дозвониться до модема!");
                            }
                        }

                    }
                    else
                    {
                        AddMessage(ref text);
                        throw new Exception("Модем не отвечает на команды!");
                    }
                    Successfully = true;
                }
                catch (ModemException ex)
                {
                    // A version problem hangs up first; Disconnect sets Successfully true, so the
                    // false assignment must come after it.
                    if (isShowMessages)
                        MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Disconnect();
                    Successfully = false;
                }
                catch (Exception ex)
                {
                    if (isShowMessages)
                        MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Successfully = false;
                }
            }
            finally
            {
                // Through the server the GSM port is closed here once dialing ends, whatever the
                // outcome.
                if (_isServer && modbus.IsOpen)
                    modbus.Disconnect();
            }
        }
        #endregion

        /// <summary>
        /// Вторичный поток
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread, calls the routine for _action and passes byte results out
            // through e.Result; the routines show their own errors.
            List<byte> stationResponse;
            // Offset of the first data byte in a register-read reply: 9 for TCP-framed server
            // replies, otherwise 3.
            int at = _isServer && MainWindow.server.isTCPAnswer ? 9 : 3;
            switch (_action)
            {
                case ModemActions.Connect:
                    Connect(true);
                    break;
                case ModemActions.Disconnect:
                    Disconnect();
                    break;
                case ModemActions.SendSms:
                    SendSMS();
                    break;
                case ModemActions.GetModemSettings:
                    e.Result = GetModemSettings();
                    // After a plain settings read a direct session is hung up; through the server
                    // it stays open.
                    if (!_isServer)
                        Disconnect();
                    break;
                case ModemActions.SaveModemSettings:
                    SaveModemSettings();
                    break;
                case ModemActions.Reset:
                    Reset();
                    break;
                case ModemActions.GetModemSettingsWithoutDisconnect:
                    // Keeps the link open; a non-null result marks success.
                    e.Result = GetModemSettings();
                    if (e.Result != null)
                        Successfully = true;
                    break;
                case ModemActions.Firmware:
                    Firmware();
                    break;

                case ModemActions.GetLogs:
                    // Needs Data from an earlier settings read: its big-endian word at bytes
                    // 52..53 picks the reader, with 700..799 going to the compressed reader, whose
                    // bytes return through e.Result, and all others to GetLogs, whose text goes to
                    // Logs.
                    int modelBSK = Data[52] * 256 + Data[53];

                    if ((modelBSK >= 700) && (modelBSK < 800)) e.Result = GetLogsBSK4();
                    else GetLogs();
                    break;

                case ModemActions.GetConnectionWithModem:
                    GetConnectionWithModem();
                    break;
                case ModemActions.GetEventLog:
                    // Register 10 holds the controller id; a null reply skips the log read and,
                    // through the server, drops the connection.
                    stationResponse = _isServer ?
                        MainWindow.server.GetFunction(252, 3, 0, 10, 0, 1) :
                        MainWindow.Modbus.GetFunction(252, 3, 0, 10, 0, 1);
                    if (stationResponse == null)
                    {
                        if (_isServer)
                            MainWindow.server.Disconnect();
                    }
                    else
                    {
                        // Only the low byte is kept: a reply of 0x01, 0x05 gives 261, stored as 5.
                        idStation = (byte)(stationResponse[at] * 256 + stationResponse[at + 1]);
                        e.Result = GetEventLog();
                        if (e.Result != null)
                            Successfully = true;
                    }
                    break;
                case ModemActions.GetArchiveEventLog:
                    stationResponse = _isServer ?
                        MainWindow.server.GetFunction(252, 3, 0, 10, 0, 1) :
                        MainWindow.Modbus.GetFunction(252, 3, 0, 10, 0, 1);
                    if (stationResponse == null)
                    {
                        if (_isServer)
                            MainWindow.server.Disconnect();
                    }
                    else
                    {
                        idStation = (byte)(stationResponse[at] * 256 + stationResponse[at + 1]);
                        e.Result = GetArchiveEventLog();
                        if (e.Result != null)
                            Successfully = true;
                    }
                    break;
                case ModemActions.CheckFirmware:
                    CheckFirmware();
                    break;
                case ModemActions.AcceptFirmware:
                    AcceptFirmware();
                    break;
            }
            // Any pending cancel request, even after a routine finished normally, marks the run
            // cancelled, so RunWorkerCompleted does not read e.Result.
            if (worker.CancellationPending)
                e.Cancel = true;
        }

        #region Time and Progress Counters

        /// <summary>
        /// Событие окончания работы второстепенного потока
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled Connect is hung up here on the UI thread, with its messages appended
            // directly.
            if (e.Cancelled)
            {
                if (_action == ModemActions.Connect)
                    Disconnect(true);
                Successfully = false;
            }
            else
            {
                // Read actions replace Data with a copy of their result, or null; actions such as
                // SaveModemSettings, Firmware, Reset and SendSms leave Data unchanged.
                switch (_action)
                {
                    case ModemActions.Connect:
                    case ModemActions.Disconnect:
                        break;
                    case ModemActions.GetModemSettings:
                    case ModemActions.GetModemSettingsWithoutDisconnect:
                    case ModemActions.GetConnectionWithModem:
                    case ModemActions.GetEventLog:
                    case ModemActions.GetArchiveEventLog:
                    case ModemActions.CheckFirmware:
                    case ModemActions.AcceptFirmware:
                    case ModemActions.GetLogs:
                        byte[] array = (byte[]) e.Result;
                        if (array != null) Data = (byte[]) array.Clone();
                        else Data = null;
                        break;
                }
            }

            // The window closes itself unless the keep-open box is ticked; Window_Closing then
            // finds the worker idle and lets it close.
            if (!_userShouldCloseWindow)
                Close();
        }

        /// <summary>
        /// Отображение прогресса работы
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Code 2 carries no text and is dropped; other codes append their string to the log
            // TextBlock, found through a cast chain that must match the XAML tree under
            // listOfActions.
            if (e.ProgressPercentage == 2)
                return;

            (((listOfActions.Content 
                as Border).Child 
                as ScrollViewer).Content 
                as TextBlock).Text += (string) e.UserState;
        }
        #endregion

        /// <summary>
        /// Connects to the server, sends the client and modem numbers and waits for the modem to
        /// join. The answer sets isTCPAnswer, which later routines use to choose 9-byte or 3-byte
        /// reply offsets; errors only show a message and leave Successfully false.
        /// </summary>
        private void GetConnectionWithModem()
        {
            ModbusServer modbus = MainWindow.server;
            Successfully = false;
            try
            {
                try
                {
                    // Any error while connecting is replaced by a single server-connection
                    // message.
                    modbus.Connect(_address, _address_port);
                }
                catch (Exception)
                {
                    throw new Exception("Не удалось установить соединение с сервером.");
                }

                AddMessageAndUpdateTimer("Ожидание подключения БСК...\n");

                switch (modbus.SendNumbersAndStayConnection(_ownphone, _phone))
                {
                    case AnswerByServer.CONNECTED:
                        Successfully = true;
                        modbus.isTCPAnswer = false;
                        break;
                    case AnswerByServer.CONNECTED4:
                        Successfully = true;
                        modbus.isTCPAnswer = true;
                        break;
                    case AnswerByServer.NOTCONNECTED:
                        throw new Exception("Соединение не установлено (запрашиваемый модем не подключился за установленное время).");
                    case AnswerByServer.BUSY:
                        throw new Exception("Соединение не установлено (запрашиваемый модем уже работает с другим клиентом).");
                    default:
                        throw new Exception("Соединение не установлено.");
                }
            }
            catch (Exception ex)
            {
                MyMessageBox.Show(ex.Message, "Информация о ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Подтверждение отмены операции
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // An idle worker lets the window close. A busy one is asked to cancel, the shared
            // abort event is signalled and this close is refused; RunWorkerCompleted then closes
            // the window unless the keep-open box is ticked.
            if (!worker.IsBusy) return;
            worker.CancelAsync();
            App.AbortingOperation.Set();
            e.Cancel = true;
        }

        #endregion

        private void cbCloseWindow_Checked(object sender, RoutedEventArgs e)
        {
            // Read by RunWorkerCompleted to decide whether the window closes when the work ends.
            _userShouldCloseWindow = true;
        }

        private void cbCloseWindow_Unchecked(object sender, RoutedEventArgs e)
        {
            _userShouldCloseWindow = false;
        }
    }
}
