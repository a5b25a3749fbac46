/*
 * Handles the SMS tab and the SIM, whitelist and keep-alive parts of the main window. Outgoing
 * text becomes a hex SMS-SUBMIT PDU string (swapped phone digits, then a 7-bit or UCS2 body),
 * which is handed to a modal StatusWindow while ModbusProvider.LockThis is held. A background loop
 * polls the modem every two seconds while the SMS tab is selected and takes the same lock. Each
 * poll lists the stored messages, decodes and deletes them, and prepends them to the arrived-SMS
 * text block. Text-box handlers color invalid input, keep failing controls in _errorControls and
 * copy valid values into _data, and two keep-alive loops disconnect when a periodic read fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

using System.Diagnostics;

using System.IO.Ports;

namespace MideNex
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Space is swallowed so a number can't contain one. Ctrl+Delete on a number found in
        /// Common.ArchiveOfPhones asks for confirmation, then removes it from the archive and from
        /// this combo's items. For a number not in the archive, the key falls through to normal
        /// text editing.
        /// </summary>
        private void cbModemPhone_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
                e.Handled = true;

            if((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                if(e.Key == Key.Delete)
                {
                    string phone = cbModemPhone.Text;
                    if(!Common.ArchiveOfPhones.Contains(phone))
                        return;

                    // Declining sets e.Handled, so the Delete keystroke does not go on to erase
                    // text in the box; after confirming, the key is left unhandled.
                    if(MyMessageBox.Show("Вы хотите удалить номер \"" + phone + "\" из списка?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Common.ArchiveOfPhones.Remove(phone);
                        cbModemPhone.Items.Remove(phone);
                        tbModemDescription_Validating(sender as System.Windows.Controls.Control);
                    }
                    else
                        e.Handled = true;
                }
        }

        /// <summary>
        /// Send is allowed only with a phone, a non-empty message and a phone box whose border is
        /// not Brushes.Red (compared by reference). The CRLF removal matters because a TextRange
        /// over a RichTextBox ends each paragraph with "\r\n", so an empty editor would otherwise
        /// count as two characters.
        /// </summary>
        private void CheckSendButton()
        {
            btSend.IsEnabled = !string.IsNullOrEmpty(cbModemPhone.Text) &&
                               (new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Replace("\r\n", string.Empty).Count() > 0) &&
                               cbModemPhone.BorderBrush != Brushes.Red;
        }

        /// <summary>
        /// Picking a template replaces the whole editor content with one paragraph holding the
        /// stored text; a selection not found in Common.ArchiveOfTemplates leaves the editor
        /// untouched.
        /// </summary>
        private void cbTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string text;
            if(cbTemplate.SelectedValue != null && Common.ArchiveOfTemplates.TryGetValue(cbTemplate.SelectedValue.ToString(), out text))
            {
                richSMSData.Document.Blocks.Clear();
                richSMSData.Document.Blocks.Add(new Paragraph(new Run(text)));
            }
        }

        /// <summary>
        /// Same Ctrl+Delete removal as for phone numbers, keyed on the template name. Declining
        /// suppresses the Delete key, and names missing from the dictionary let the key edit the
        /// text normally.
        /// </summary>
        private void cbTemplate_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                if (e.Key == Key.Delete)
                {
                    string item = cbTemplate.Text;
                    if (!Common.ArchiveOfTemplates.ContainsKey(item))
                        return;

                    if (MyMessageBox.Show("Вы хотите удалить шаблон \"" + item + "\" из списка?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Common.ArchiveOfTemplates.Remove(item);
                        cbTemplate.Items.Remove(item);
                    }
                    else
                        e.Handled = true;
                }
        }

        private void cbTemplate_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckTemplateButton();
        }

        /// <summary>
        /// Saving a template needs both a name and non-empty message text, using the same
        /// CRLF-stripped check as the send button.
        /// </summary>
        private void CheckTemplateButton()
        {
            btSaveAsTemplate.IsEnabled = !string.IsNullOrEmpty(cbTemplate.Text) &&
                                         (new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Replace("\r\n", string.Empty).Count() > 0);
        }

        /// <summary>
        /// Builds the PDU strings first, then records the typed number in the shared phone archive,
        /// even if the user cancels below, and only then sends. PerformSend calls
        /// btDisconnect_Click afterwards when _isConnectedToCSD is set, which is why the user is
        /// asked before sending.
        /// </summary>
        private void btSend_Click(object sender, RoutedEventArgs e)
        {
            int length;
            string phone = GetConvertedPhoneNumber(out length);
            List<string> listOfTextMessageSms = GetUnicodeTextMessage();
            List<string> listSms = PrepareSmsBody(phone, length, listOfTextMessageSms);

            string number = cbModemPhone.Text;
            if (!Common.ArchiveOfPhones.Contains(number) && number != "")
            {
                Common.ArchiveOfPhones.Add(number);
                cbModemPhone.Items.Add(number);
            }

            if(listSms.Count > 0)
            {
                if(_isConnectedToCSD)
                    if(MyMessageBox.Show("Текущее подключение разорвется. Продолжить?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;

                PerformSend(listSms);
            }
        }

        /// <summary>
        /// Settings handlers like this copy the control value into _data and then let
        /// CheckForEnableApplyButton re-evaluate the apply button.
        /// </summary>
        private void tbProtocol_SU_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _data.SetProtocol_SU(tbProtocol_SU.SelectedIndex);
            CheckForEnableApplyButton();
        }

        private void cbLevelLog_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _data.SetLevelLog(cbLevelLog.SelectedIndex);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// Produces the destination digits in semi-octet order. A leading '+' is dropped and a
        /// leading '8' becomes '7'. length receives the digit count before padding, because the
        /// address-length octet counts digits, not bytes. Example: "+79161234567" gives 11 digits,
        /// is padded to "79161234567F" and returned as "9761214365F7"; "89161234567" gives the same
        /// result.
        /// </summary>
        private string GetConvertedPhoneNumber(out int length)
        {
            string result = cbModemPhone.Text;

            if (result.StartsWith("+"))
                result = result.Substring(1);
            else if (result.StartsWith("8"))
                result = "7" + result.Substring(1);

            length = result.Length;

            //нечетное количество цифр в номере
            if (result.Length % 2 > 0)
                result = result + 'F';

            // After the 'F' pad the length is even, so the pair-swapping loop never reads result[i
            // + 1] past the end.
            int count = result.Length;
            string ret = "";

            for (int i = 0; i < count; i += 2)
            {
                ret += result[i + 1];
                ret += result[i];
            }

            return ret;
        }

        /// <summary>
        /// Reads the editor text without paragraph breaks and encodes it as a DCS octet plus
        /// length-prefixed user data. Text where every character is below 0x80 gets "00" and 7-bit
        /// packing; anything else gets "08" and UCS2. The list always holds a single entry, which
        /// PrepareSmsBody turns into one PDU.
        /// </summary>
        private List<string> GetUnicodeTextMessage()
        {
            string originalMessage = new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Replace("\r\n", string.Empty);
            List<string> listResult = new List<string>();

            // текст не только из ASCII отправляется в UCS2 (DCS 08), иначе в 7-битной кодировке (DCS 00)
            string msg = originalMessage.All(c => c < 0x80) ? "00" + ConvertTo7bit(originalMessage) : "08" + ConvertToUcs2(originalMessage);

            listResult.Add(msg);

            return listResult;
        }

        /// <summary>
        /// Packs each input byte as a 7-bit septet, low bits first, and prefixes the septet count
        /// as two hex digits. It is only called for characters below 0x80, where each UTF-8 byte
        /// equals the character code. Example "AB": 0x41 fills bits 0–6 of byte 0. 0x42 puts its
        /// low bit, 0, into bit 7 of byte 0 and its other six bits, 0x21, into byte 1, giving
        /// "024121".
        /// </summary>
        private static string ConvertTo7bit(string text)
        {
            byte[] input = Encoding.UTF8.GetBytes(text);

            // 350 bytes hold the septets of up to 400 characters (350 * 8 / 7); the text-changed
            // handler keeps the message at 140 UTF-8 bytes.
            byte[] result = new byte[350];
            int textLength = 0;
            foreach(byte symbol in input)
            {
                // byte1
                int l7 = textLength * 7 / 8;
                // l7 is the byte where this character's bits start and (textLength * 7) % 8 is its
                // bit offset there; the shifted value is cut to a byte, so only the bits that fit
                // are ORed in.
                result[l7] |= (byte)(symbol << (textLength * 7) % 8);

                // With an offset of 0 or 1 all seven bits fit in the current byte; from offset 2
                // up, only 8 - offset bits fit and the remaining offset - 1 bits spill into the
                // next byte.
                if((textLength * 7) % 8 >= 2)
                {
                    // byte2
                    l7++;
                    // Plain assignment is enough because no earlier character reaches this byte;
                    // later characters OR into it.
                    result[l7] = (byte)(symbol >> (8 - (textLength * 7) % 8));
                }
                textLength++;
            }
            // Packed length is the bit count rounded up to whole bytes, e.g. 3 characters = 21
            // bits = 3 bytes, 8 characters = 56 bits = 7 bytes.
            int resultLength = textLength * 7 / 8 + ((textLength * 7) % 8 > 0 ? 1 : 0);

            // The length prefix counts characters (septets), not packed bytes.
            string msg = textLength.ToString("x2");
            for(int i = 0; i < resultLength; i++)
                msg += result[i].ToString("x2");
            return msg;
        }

        /// <summary>
        /// Encodes as big-endian UTF-16 and prefixes the byte count, so each BMP character adds
        /// four hex digits: "Я" (U+042F) becomes "02042f".
        /// </summary>
        private static string ConvertToUcs2(string text)
        {
            byte[] input = Encoding.BigEndianUnicode.GetBytes(text);

            string msg = input.Length.ToString("x2");
            foreach(byte symbol in input)
                msg += symbol.ToString("x2");
            return msg;
        }

        /// <summary>
        /// Wraps each body in an SMS-SUBMIT PDU: "00" for no SMSC address, so the modem's default
        /// is used, "01" as first octet and "00" as message reference. Then come the digit count,
        /// address type "91", the swapped digits and PID "00"; the body supplies DCS, length and
        /// data. With the examples above this gives "0001000b919761214365F70000024121".
        /// </summary>
        private static List<string> PrepareSmsBody(string phone, int phoneLength, IEnumerable<string> listBody)
        {
            List<string> listResult = new List<string>();

            string sms;
            foreach (string body in listBody)
            {
                sms = "000100";
                // phoneLength is the digit count before 'F' padding, so 11 digits give "0b" even
                // though the address takes six octets.
                sms += (phoneLength.ToString("x2"));
                sms += "91";    // type of address
                sms += phone;
                sms += "00";    // PID, за ним DCS в начале body
                sms += body;
                listResult.Add(sms);
            }

            return listResult;
        }

        /// <summary>
        /// Holds ModbusProvider.LockThis for as long as the modal StatusWindow is open, so CheckSMS
        /// on the polling thread waits instead of using the port during the send. An existing CSD
        /// session is ended afterwards, matching the prompt in btSend_Click.
        /// </summary>
        private void PerformSend(List<string> listSms)
        {
            lock (ModbusProvider.LockThis)
            {
                var window = new StatusWindow(cbModemPhone.Text, cbPortsCSD.Text, cbBaudrate.Text, _is2G.IsChecked.Value, ModemActions.SendSms, listSms);
                window.ShowDialog();

                if (_isConnectedToCSD)
                    btDisconnect_Click(null, null);
            }
        }

        /// <summary>
        /// Refreshes both button states, then caps the trimmed text at 140 bytes measured in UTF-8.
        /// A Cyrillic letter counts 2, so 70 of them reach the limit and a 71st (142 bytes)
        /// triggers the removal below. The label shows this byte count, not characters.
        /// </summary>
        private void richSMSData_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckSendButton();
            CheckTemplateButton();

            var arr = Encoding.UTF8.GetBytes(new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Trim());
            int count = arr.Length;

            if (count > 140)
            {
                int offset = 0;

                // DeleteTextInRun(-1) removes the character before the caret and returns how many
                // it removed. It returns 0 at a run boundary, so the caret is stepped further back
                // and the delete retried until a character goes.
                while (richSMSData.CaretPosition.DeleteTextInRun(-1) == 0)
                {
                    richSMSData.CaretPosition = richSMSData.CaretPosition.GetPositionAtOffset(--offset);
                }

                arr = Encoding.UTF8.GetBytes(new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Trim());
                count = arr.Length;
            }

            countSym_Label.Content = count.ToString();
        }

        /// <summary>
        /// Empty names or texts are ignored. An existing name is overwritten only after
        /// confirmation; a new one is added to both the dictionary and the combo. The stored text
        /// has paragraph breaks removed, like the text that gets sent.
        /// </summary>
        private void btSaveAsTemplate_Click(object sender, RoutedEventArgs e)
        {
            string template = cbTemplate.Text;

            if(string.IsNullOrEmpty(template) || string.IsNullOrEmpty(new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Replace("\r\n", string.Empty)))
                return;

            if(Common.ArchiveOfTemplates.ContainsKey(template))
            {
                if(MyMessageBox.Show("Вы хотите перезаписать шаблон: \"" + template + "\"?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Common.ArchiveOfTemplates[template] = new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Replace("\r\n", string.Empty);
                else
                    return;
            }
            else
            {
                Common.ArchiveOfTemplates.Add(template, new TextRange(richSMSData.Document.ContentStart, richSMSData.Document.ContentEnd).Text.Replace("\r\n", string.Empty));
                cbTemplate.Items.Add(template);
            }

            // Selecting the saved name raises cbTemplate_SelectionChanged when the selection
            // actually changes, which reloads the same text into the editor.
            cbTemplate.SelectedItem = template;
        }

        /// <summary>
        /// Checks for cancellation every 50 ms and, every 2 s, calls CheckSMS only while the SMS
        /// tab is selected. The timer restarts either way, so switching to the tab can mean up to
        /// two seconds before the first poll. Errors in one poll are swallowed so the loop keeps
        /// going, and resetEvent is signalled however the loop ends.
        /// </summary>
        private void checkSMSWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                while(true)
                {
                    if(checkSMSWorker.CancellationPending)
                        break;

                    try
                    {
                        if(sw.ElapsedMilliseconds >= 2000)
                        {
                            if(isSMSTabSelected)
                                CheckSMS();

                            sw.Reset();
                            sw.Start();
                        }
                    }
                    catch { }

                    Thread.Sleep(50);
                }
            }
            catch
            {
            }
            finally
            {
                resetEvent.Set();
            }
        }

        /// <summary>
        /// Returns the port name from any thread; CheckSMS calls it from the polling worker. When
        /// the dispatcher call fails the name is "", and CheckSMS passes that on unchanged.
        /// </summary>
        private string GetPortText()
        {
            string result;

            if (!cbPortsCSD.Dispatcher.CheckAccess())                                  //Так как в потоке cbPortsCSD не создан, то нужно к его методам и свойствам обращаться через диспетчера родителя
            {
                try
                {
                    result = (string)this.Dispatcher.Invoke(new GetStringParameterDelegate(GetPortText));
                }
                catch (Exception)
                {
                    result = "";
                }
            }
            else
                return cbPortsCSD.Text;

            return result;
        }

        /// <summary>
        /// Same cross-thread read for the baud rate. An empty result makes int.Parse throw wherever
        /// a connection has to be opened, and that poll is then abandoned by its outer catch.
        /// </summary>
        private string GetBaudrateText()
        {
            string result;

            if (!cbPortsCSD.Dispatcher.CheckAccess())                                  //Так как в потоке cbPortsCSD не создан, то нужно к его методам и свойствам обращаться через диспетчера родителя
            {
                try
                {
                    result = (string)this.Dispatcher.Invoke(new GetStringParameterDelegate(GetBaudrateText));
                }
                catch (Exception)
                {
                    result = "";
                }
            }
            else
                return cbBaudrate.Text;

            return result;
        }

        /// <summary>
        /// Runs one poll of the modem's stored messages. Port and baud rate are read before
        /// ModbusProvider.LockThis is taken. Inside the lock, an open port is kept only while
        /// _isConnectedToCSD is set; otherwise it is closed and reopened with these settings. Each
        /// command is sent only when GSMGetCommandResponse returned true for the previous one, and
        /// any exception ends the poll silently.
        /// </summary>
        private void CheckSMS()
        {
            try
            {
                bool success = false;
                string[] arr = null;

                string port = GetPortText();
                string baudrate = GetBaudrateText();

                lock (ModbusProvider.LockThis)
                {
                    try
                    {
                        if (Modbus.IsOpen && !_isConnectedToCSD)
                            Modbus.Disconnect();

                        if (!Modbus.IsOpen)
                            Modbus.Connect(port, int.Parse(baudrate));

                        string response = "";
                        Modbus.GSMCommandEcho(ref response, false);
                        if (Modbus.GSMGetCommandResponse(ref response, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr))
                        {
                            response = "";
                            Modbus.GSMSendATCMGF(0);
                            if (Modbus.GSMGetCommandResponse(ref response, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr))
                            {
                                response = "";
                                Modbus.GSMSendATCSMS(0);
                                if (Modbus.GSMGetCommandResponse(ref response, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr))
                                {
                                    response = "";
                                    Modbus.GSMSendATCNMI();
                                    if (Modbus.GSMGetCommandResponse(ref response, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr))
                                    {
                                        response = "";
                                        Modbus.GSMGetListOfSMS();
                                        if (Modbus.GSMGetCommandResponse(ref response, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr))
                                        {
                                            // "OK" is removed and the reply is split into
                                            // non-empty lines. A well-formed listing alternates a
                                            // "+CMGL: n,..." header with the message line, so only
                                            // an even, non-zero count goes on to ResponseAtSMS.
                                            response = response.Replace("OK", "");
                                            arr = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                            success = (arr.Length > 0) && (arr.Length % 2 == 0);    //Если четно, значит массив нормального вида
                                        }
                                    }

                                }
                            }
                        }
                    }
                    finally
                    {
                        // The port is released after every poll unless a CSD session owns it, even
                        // when a command above threw.
                        if(Modbus.IsOpen && !_isConnectedToCSD)
                            Modbus.Disconnect();
                    }

                    // Parsing, deletion and display run while the lock is still held, so no send
                    // can start between listing and deleting the messages.
                    if(success)
                        ResponseAtSMS(arr, port, baudrate);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns header/PDU line pairs into SmsBody objects keyed by storage index, deletes each
        /// recognized message from the modem and shows the decodable ones. Any exception abandons
        /// the rest, and a repeated index rejected by SortedDictionary.Add is one such case.
        /// Because that happens before deletion, nothing from that poll is deleted or shown.
        /// </summary>
        private void ResponseAtSMS(string[] list, string port, string baudrate)
        {
            try
            {
                var result = new SortedDictionary<int, SmsBody>();
                // Only the digits between "+CMGL: " and the first comma are captured, e.g. "+CMGL:
                // 3,0,,24" yields index 3.
                Regex regex = new Regex(@"^\+CMGL: ([0-9]+),");

                // The loop steps by two because list[i] is a header and list[i + 1] its PDU;
                // CheckSMS passes only an even count.
                for(int i = 0, count = list.Length; i < count; i += 2)
                {
                    string request = list[i];
                    string response = list[i + 1];
                    if (!string.IsNullOrEmpty(request) && !string.IsNullOrEmpty(response))
                    {
                        var match = regex.Match(list[i]);
                        if (match.Success)
                        {
                            int index;
                            if (int.TryParse(match.Groups[1].ToString(), out index))
                            {
                                // Decode may return null; the entry is still kept so the message
                                // is deleted below, and it is dropped before display.
                                var sms = SmsBody.Decode(response);
                                result.Add(index, sms);
                            }
                        }
                    }
                }


                //Удаление распознанных смс
                if(result.Count > 0)
                {
                    // The port is reopened the same way as in CheckSMS, because CheckSMS closed it
                    // before calling here unless a CSD session keeps it open.
                    try
                    {
                        if (Modbus.IsOpen && !_isConnectedToCSD)
                            Modbus.Disconnect();

                        if (!Modbus.IsOpen)
                            Modbus.Connect(port, int.Parse(baudrate));

                        List<int> list1 = new List<int>();
                        foreach(int index in result.Keys)
                        {
                            string response = "";
                            // Every recognized index is deleted whatever Decode returned, and the
                            // reply's result is not checked. An index above 255 wraps in the byte
                            // cast.
                            Modbus.GSMSendATCMGD((byte)index);
                            Modbus.GSMGetCommandResponse(ref response, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr);
                            if(result[index] == null)
                                list1.Add(index);
                        }
                        // Null entries are removed in a second pass because a SortedDictionary
                        // can't be changed while its keys are being enumerated.
                        foreach(int index in list1)
                            result.Remove(index);
                    }
                    finally
                    {
                        if(Modbus.IsOpen && !_isConnectedToCSD)
                            Modbus.Disconnect();
                    }
                }


                // Messages come in ascending index order and each is prepended, so the highest
                // index ends up on top: indexes 1 and 4 show 4 above 1. BeginInvoke queues the
                // TextBlock update on the UI thread without waiting. resultMessage is declared
                // inside the loop, so each queued action keeps its own text.
                foreach (var elem in result)
                {
                    var sms = elem.Value;
                    string resultMessage = $"Время     : {sms.TimeOfArrived}\nАбонент   : {sms.Phone}\nCообщение :\n-------------------------------------------\n{sms.Message}\n-------------------------------------------\n\n";
                    Dispatcher.BeginInvoke(new Action(() => { ((richArrivedSMS.Content as System.Windows.Controls.Border).Child as System.Windows.Controls.TextBlock).Text = resultMessage + ((richArrivedSMS.Content as System.Windows.Controls.Border).Child as System.Windows.Controls.TextBlock).Text; }));
                }
            }
            catch (Exception)
            {
            }
        }

        private void onClearArrivedSMS_Click(object sender, RoutedEventArgs e)
        {
            ((richArrivedSMS.Content as System.Windows.Controls.Border).Child as System.Windows.Controls.TextBlock).Text = "";
        }

        /// <summary>
        /// The polling worker reads isSMSTabSelected. SelectionChanged also bubbles up from
        /// selectors inside the tabs, and because the flag is recomputed from
        /// tabControlMenu.SelectedIndex it stays correct in that case too.
        /// </summary>
        private void tabControlMenu_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            isSMSTabSelected = tabControlMenu.SelectedIndex == 5;
        }





        /// <summary>
        /// Rejects any text input that contains a Cyrillic character; everything else, including
        /// digits and punctuation, passes.
        /// </summary>
        private void tbLatin_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            //Латиница
            if (Regex.IsMatch(e.Text, @"\p{IsCyrillic}"))
                e.Handled = true;     //запретить
        }

        /// <summary>
        /// The pattern is unanchored, so input passes if it contains at least one digit, '*' or
        /// '#'; a single typed character is therefore checked exactly.
        /// </summary>
        private void tbUSSD_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            //Допустимы цифры и знаки * #
            Regex regex = new Regex(@"[*#0-9]");
            if (!regex.IsMatch(e.Text))
                e.Handled = true;     //запретить
        }

        /// <summary>
        /// Validates the SIM 1 PUK as a whole number from 0 to 99999999. Empty or invalid text
        /// turns the box red, sets a tooltip and adds the box to _errorControls once. Valid text
        /// restores the normal look, removes the box from that list and stores the parsed number in
        /// _data. EnableButtons runs on every path, CheckForEnableApplyButton only on valid input.
        /// </summary>
        private void tbPUKSIM1_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            popup1.PlacementTarget = textBox;
            if (textBox == null)
                return;

            string text = textBox.Text;
            if (string.IsNullOrEmpty(text))
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите значение!";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            int res;
            // int.TryParse accepts surrounding spaces and a sign, so " +12" passes while "-1"
            // fails the range check; "1e3" and "123456789" are rejected.
            if (!int.TryParse(text, out res) || res < 0 || res > 99999999)
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите корректное значение! (0..99999999)";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            textBox.Foreground = normalForeground;
            textBox.BorderBrush = normalBorder;
            textBox.ToolTip = null;
            _errorControls.Remove(textBox);

            // Leading zeros are lost in the stored value: "0012" is saved as 12.
            _data.SetPUKSIM1(int.Parse(textBox.Text));

            CheckForEnableApplyButton();
            EnableButtons();
        }

        /// <summary>
        /// Same validation for the SIM 1 PIN with a 0..9999 range, so "12345" is rejected and
        /// "0000" is stored as 0.
        /// </summary>
        private void tbPINSIM1_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            popup1.PlacementTarget = textBox;
            if (textBox == null)
                return;

            string text = textBox.Text;
            if (string.IsNullOrEmpty(text))
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите значение!";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            int res;
            if (!int.TryParse(text, out res) || res < 0 || res > 9999)
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите корректное значение! (0..9999)";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            textBox.Foreground = normalForeground;
            textBox.BorderBrush = normalBorder;
            textBox.ToolTip = null;
            _errorControls.Remove(textBox);

            _data.SetPINSIM1(int.Parse(textBox.Text));

            CheckForEnableApplyButton();
            EnableButtons();
        }

        /// <summary>
        /// SIM 2 counterpart of the PUK check: same 0..99999999 range, value stored with
        /// SetPUKSIM2.
        /// </summary>
        private void tbPUKSIM2_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            popup1.PlacementTarget = textBox;
            if (textBox == null)
                return;

            string text = textBox.Text;
            if (string.IsNullOrEmpty(text))
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите значение!";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            int res;
            if (!int.TryParse(text, out res) || res < 0 || res > 99999999)
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите корректное значение! (0..99999999)";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            textBox.Foreground = normalForeground;
            textBox.BorderBrush = normalBorder;
            textBox.ToolTip = null;
            _errorControls.Remove(textBox);

            _data.SetPUKSIM2(int.Parse(textBox.Text));

            CheckForEnableApplyButton();
            EnableButtons();
        }

        /// <summary>
        /// SIM 2 counterpart of the PIN check: 0..9999, value stored with SetPINSIM2.
        /// </summary>
        private void tbPINSIM2_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            popup1.PlacementTarget = textBox;
            if (textBox == null)
                return;

            string text = textBox.Text;
            if (string.IsNullOrEmpty(text))
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите значение!";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            int res;
            if (!int.TryParse(text, out res) || res < 0 || res > 9999)
            {
                textBox.Foreground = textBox.BorderBrush = errorForeground;
                textBox.ToolTip = "Введите корректное значение! (0..9999)";
                if (!_errorControls.Contains(textBox))
                    _errorControls.Add(textBox);

                EnableButtons();
                return;
            }

            textBox.Foreground = normalForeground;
            textBox.BorderBrush = normalBorder;
            textBox.ToolTip = null;
            _errorControls.Remove(textBox);

            _data.SetPINSIM2(int.Parse(textBox.Text));

            CheckForEnableApplyButton();
            EnableButtons();
        }

        /// <summary>
        /// .Value requires IsChecked to be true or false; a null state would throw here.
        /// </summary>
        private void cbRoamingSIM1_Checked(object sender, RoutedEventArgs e)
        {
            _data.SetRoamingSIM1(cbRoamingSIM1.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        private void cbRoamingSIM2_Checked(object sender, RoutedEventArgs e)
        {
            _data.SetRoamingSIM2(cbRoamingSIM2.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// Keep-alive for the CSD connection. Every 20 s it calls Modbus.GetFunction(252, 3, 0, 28,
        /// 0, 1) and treats a null reply, or one whose Count isn't 7, as a lost link. Cancellation
        /// or a cleared _isConnectedToCSD ends the loop quietly. Only a failed check while still
        /// connected shows the warning and queues btDisconnect_Click on the UI thread.
        /// </summary>
        private void inactionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                while (true)
                {
                    if (inactionWorker.CancellationPending || !_isConnectedToCSD)
                        return;

                    if (sw.ElapsedMilliseconds >= 20000)
                    {
                        var buff = Modbus.GetFunction(252, 3, 0, 28, 0, 1);
                        if (buff == null || buff.Count != 7)
                        {
                            sw.Reset();

                            break;
                        }

                        sw.Reset();
                        sw.Start();
                    }

                    Thread.Sleep(50);
                }

                if (_isConnectedToCSD)
                {
                    MyMessageBox.Show("Связь с БСК потеряна. Повторите подключение.", "Информация об ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Dispatcher.BeginInvoke(new Action(() => { btDisconnect_Click(null, null); }));
                }
            }
            catch
            {
            }
            finally
            {
                resetEvent.Set();
            }
        }

        /// <summary>
        /// Only the length is checked: 1 to 20 characters of any kind count as valid.
        /// </summary>
        private void tbServerIP_TextChanged(object sender, System.EventArgs e)
        {
            System.Windows.Controls.TextBox textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null)
            {
                string input = textBox.Text;
                
                if (input.Length > 20 || input.Length == 0)
                {
                    textBox.Foreground = textBox.BorderBrush = errorForeground;
                    textBox.ToolTip = "Длина не может быть нулевой или больше 20 символов!";
                    if (!_errorControls.Contains(textBox))
                        _errorControls.Add(textBox);

                    EnableButtons();
                    return;
                }

                textBox.Foreground = normalForeground;
                textBox.BorderBrush = normalBorder;
                textBox.ToolTip = null;
                _errorControls.Remove(textBox);

                CheckForEnableApplyButton();
                EnableButtons();
            }

        }
        /// <summary>
        /// Same archive handling as cbModemPhone_PreviewKeyDown, for this combo. The archive is
        /// shared, so a number removed here leaves Common.ArchiveOfPhones but is removed only from
        /// this combo's Items.
        /// </summary>
        private void cbModemPhoneServer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
                e.Handled = true;

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                if (e.Key == Key.Delete)
                {
                    string phone = cbModemPhoneServer.Text;
                    if (!Common.ArchiveOfPhones.Contains(phone))
                        return;

                    if (MyMessageBox.Show("Вы хотите удалить номер \"" + phone + "\" из списка?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Common.ArchiveOfPhones.Remove(phone);
                        cbModemPhoneServer.Items.Remove(phone);
                        tbModemDescription_Validating(sender as System.Windows.Controls.Control);
                    }
                    else
                        e.Handled = true;
                }
        }

        /// <summary>
        /// Same again for the own-phone combo, against the same shared Common.ArchiveOfPhones.
        /// </summary>
        private void cbOwnPhone_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
                e.Handled = true;

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                if (e.Key == Key.Delete)
                {
                    string phone = cbOwnPhone.Text;
                    if (!Common.ArchiveOfPhones.Contains(phone))
                        return;

                    if (MyMessageBox.Show("Вы хотите удалить номер \"" + phone + "\" из списка?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Common.ArchiveOfPhones.Remove(phone);
                        cbOwnPhone.Items.Remove(phone);
                        tbModemDescription_Validating(sender as System.Windows.Controls.Control);
                    }
                    else
                        e.Handled = true;
                }
        }


        /// <summary>
        /// Keep-alive for the server connection: one immediate check with GetFunctionNoRepeat, then
        /// GetFunction every 15 s. A valid reply has Count 11 when server.isTCPAnswer is set,
        /// otherwise 7. On failure the warning appears, and btDisconnect_Click is queued if
        /// _isConnectedToServer is still set. The loop stops only on cancellation and has no catch,
        /// so exceptions reach the BackgroundWorker's completion event; resetEvent is signalled
        /// either way.
        /// </summary>
        private void stayConnectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                var buff = server.GetFunctionNoRepeat(252, 3, 0, 28, 0, 1);
                if (buff == null || buff.Count != (server.isTCPAnswer ? 11 : 7))
                {
                    MyMessageBox.Show("Связь с БСК потеряна. Повторите подключение.", "Информация об ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if(_isConnectedToServer)
                        Dispatcher.BeginInvoke(new Action(() => { btDisconnect_Click(null, null); }));

                    return;
                }

                while (true)
                {
                    if (stayConnectionWorker.CancellationPending)
                        return;

                    if (sw.ElapsedMilliseconds >= 15000)
                    {
                        buff = server.GetFunction(252, 3, 0, 28, 0, 1);
                        if (buff == null || buff.Count != (server.isTCPAnswer ? 11 : 7))
                        {
                            sw.Reset();

                            break;
                        }

                        sw.Reset();
                        sw.Start();
                    }

                    Thread.Sleep(50);
                }

                MyMessageBox.Show("Связь с БСК потеряна. Повторите подключение.", "Информация об ошибке", MessageBoxButton.OK, MessageBoxImage.Warning);
                if(_isConnectedToServer)
                    Dispatcher.BeginInvoke(new Action(() => { btDisconnect_Click(null, null); }));
            }
            finally
            {
                resetEvent.Set();
            }
        }

        /// <summary>
        /// An empty box counts as valid and enables the add button, because btAddWhitelist_Click
        /// rejects the empty case itself. Non-empty text must be an optional '+' followed only by
        /// digits, at most 20 characters: "+79161234567" passes, "8 916" fails on the space.
        /// </summary>
        private void tbWhitelistEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            System.Windows.Controls.TextBox textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null)
            {
                string input = textBox.Text;
                if (input.Length > 0)
                {
                    Regex regexNum = new Regex("^\\+?[0-9]+$");
                    if (input.Length > 20 || !regexNum.IsMatch(input))
                    {
                        textBox.Foreground = textBox.BorderBrush = errorForeground;
                        textBox.ToolTip = "Длина номера не может быть больше 20 символов или номер введен с ошибками!";
                        if (!_errorControls.Contains(textBox))
                            _errorControls.Add(textBox);

                        btAddWhitelist.IsEnabled = false;
                        EnableButtons();
                        return;
                    }
                }
                textBox.Foreground = normalForeground;
                textBox.BorderBrush = normalBorder;
                textBox.ToolTip = null;

                _errorControls.Remove(textBox);
                btAddWhitelist.IsEnabled = true;

                CheckForEnableApplyButton();
                EnableButtons();
            }
        }

        /// <summary>
        /// Allows at most five entries. A new entry's slot in _data is the current list count, so
        /// entries fill slots 0 to 4 in the order added. Duplicates are found by exact string, so
        /// "+79161234567" and "89161234567" are both accepted. The apply and button checks run even
        /// when the list is full.
        /// </summary>
        private void btAddWhitelist_Click(object sender, RoutedEventArgs e)
        {
            if (tbWhitelistEdit.Text == "")
            {
                MyMessageBox.Show("Невозможно добавить пустой номер!", "Сообщение", MessageBoxButton.OK);
                return;
            }

            if (lbWhitelist.Items.Count < 5)
            {
                if(lbWhitelist.Items.Contains(tbWhitelistEdit.Text))
                {
                    MyMessageBox.Show("Данный номер уже содержится в списке!", "Сообщение", MessageBoxButton.OK);
                    return;
                }

                int index = lbWhitelist.Items.Count;

                _data.SetWhitelist(tbWhitelistEdit.Text, index);
                lbWhitelist.Items.Add(tbWhitelistEdit.Text);
            }
            else
            {
                MyMessageBox.Show("Невозможно добавить больше 5 номеров!", "Сообщение", MessageBoxButton.OK);
            }

            CheckForEnableApplyButton();
            EnableButtons();
        }

    }
}
