/*
 * Handles edits on the general-settings pages of the main window and copies each accepted value
 * into the working settings object _data. Check boxes, combo boxes and sliders write straight
 * through and then call CheckForEnableApplyButton. Text boxes validate their text first. A
 * rejected entry is painted with errorForeground, gets a tooltip and is recorded in
 * _errorControls, while _data keeps its last accepted value and only EnableButtons runs. An
 * accepted entry restores the normal brushes, leaves _errorControls, is written to _data, and then
 * CheckForEnableApplyButton and EnableButtons run in that order.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MideNex
{
	/// <summary>
	/// Логика взаимодействия для MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
        #region Вкладка "Общие настройки" -> Страница 1

        /// <summary>
        /// (Режим работы -> Слежение за состоянием) Состояние цифровых входов
        /// </summary>
        private void cbDO_Off_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so .Value needs the box to be checked or unchecked; an
            // indeterminate (null) state makes .Value throw InvalidOperationException. The same
            // holds for every check box handler in this file.
            _data.SetCbDoOff(cbDO_Off.IsChecked.Value);
            // Runs only after the setter, so it sees the new value already stored in _data.
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Слежение за состоянием) Включить имитацию замыкания 
        /// контактов
        /// </summary>
        private void cbUseSim2_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the current tick state of the simulation box as a plain bool through
            // SetUseSim2.
            _data.SetUseSim2(cbUseSim2.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Слежение за состоянием) Включить автоматическую 
        /// имитацию замыкания контактов
        /// </summary>
        private void cbUseAutoSims_Checked(object sender, RoutedEventArgs e)
        {
            // The auto-simulation flag is stored independently of the single-simulation flag
            // above; this handler does not touch the other one.
            _data.SetUseAutoSims(cbUseAutoSims.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Автонабор) Состояние цифровых входов 
        /// </summary>
        private void cbDO_On_Checked(object sender, RoutedEventArgs e)
        {
            // Mirrors the state-tracking check box above, but for the auto-dial mode, through
            // SetCbDoOn.
            _data.SetCbDoOn(cbDO_On.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Автонабор) Тип события 1 (до замыкания 1 цифрового входа)
        /// </summary>
        private void DigOn1_Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider is treated as two-position: exactly 0 selects the 0-to-1 transition, and
            // any other value, e.g. 1 or even 0.5, selects 1-to-0.
            double value = (sender as Slider).Value;
            // "Замыкание (из 0 в 1)"
            if (value == 0)
            {
                DigOn1_Label.Content = "Замыкание (из 0 в 1)";
                // Only the setter for the chosen direction is called, always with true; the
                // opposite direction's setter is not called from this branch.
                _data.SetRbDo101(true);
            }
            // "Размыкание (из 1 в 0)"
            else
            {
                DigOn1_Label.Content = "Размыкание (из 1 в 0)";
                _data.SetRbDo110(true);
            }
            // The label and _data are both updated before this call, so the check sees the new
            // direction.
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Автонабор) Тип события 2 (до замыкания 2 цифрового входа)
        /// </summary>
        private void DigOn2_Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same two-position mapping as the input 1 slider, but writes the input 2 setters
            // SetRbDo201 and SetRbDo210.
            double value = (sender as Slider).Value;
            // "Замыкание (из 0 в 1)"
            if (value == 0)
            {
                DigOn2_Label.Content = "Замыкание (из 0 в 1)";
                _data.SetRbDo201(true);
            }
            // "Размыкание (из 1 в 0)"
            else
            {
                DigOn2_Label.Content = "Размыкание (из 1 в 0)";
                _data.SetRbDo210(true);
            }
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Автонабор) Действия для цифрового входа 1
        /// </summary>
        private void cbDO1_actions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is passed as is; it is -1 when nothing is selected, and that value
            // reaches SetCbDo1Actions unchanged.
            _data.SetCbDo1Actions(cbDO1_actions.SelectedIndex);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Автонабор) Действия для цифрового входа 2
        /// </summary>
        private void cbDO2_actions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same as the input 1 actions box: the raw index, including -1 for no selection, is
            // stored for input 2.
            _data.SetCbDo2Actions(cbDO2_actions.SelectedIndex);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Режим работы -> Автонабор) Время до завершения разговора при срабатывании 
        /// цифрового входа
        /// </summary>
        private void tbAutoDial_TextChanged(object sender, TextChangedEventArgs e)
        {
			// This is the numeric text box pattern also used for the telemetry period and both LAN
			// ports: empty text and anything outside 1..65535 are rejected, and only an accepted
			// number reaches _data.
			TextBox local_tb =sender as TextBox;
			// The shared popup is re-anchored to the text box being edited before any check runs,
			// so it points at the most recently changed field.
			popup1.PlacementTarget = local_tb;

			// A sender that is not a TextBox ends the handler here; apart from the popup anchor,
			// nothing is changed.
			if (local_tb == null)
				return;

			string text = local_tb.Text;
			
			// Empty text is caught separately so the tooltip can ask for a value rather than for a
			// correct one.
			if (string.IsNullOrEmpty(text))
			{
				// The chained assignment paints both the text and the border with the same error
				// brush.
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите значение!";
				// The Contains check keeps _errorControls free of duplicates, so a single Remove
				// on acceptance is enough to clear the entry.
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				// On rejection EnableButtons runs but CheckForEnableApplyButton does not, because
				// _data was left unchanged.
				EnableButtons();
				return;
			}

			int value;

			// int.TryParse with default styles accepts surrounding whitespace and a leading sign,
			// so " 80 " and "+80" pass as 80, while "0", "-5", "65536" and "abc" are rejected.
			if (!int.TryParse(text, out value) || value < 1 || value > 65535)
			{
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите корректное значение! (1..65535)";
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				EnableButtons();
				return;
			}

			// Acceptance undoes every error marking: the brushes, the tooltip and the
			// _errorControls entry; Remove simply returns false if the box was not listed.
			local_tb.Foreground = normalForeground;
			local_tb.BorderBrush = normalBorder;
			local_tb.ToolTip = null;
			_errorControls.Remove(local_tb);
			// The text is parsed again here; it already passed TryParse, so this yields the same
			// number as value and cannot throw.
			_data.SetTimeCall(int.Parse(local_tb.Text));
			CheckForEnableApplyButton();
			// EnableButtons comes last, after both _errorControls and _data have been updated.
			EnableButtons();
		}

		/// <summary>
		/// (Режим работы -> Слежение за состоянием) Действия по завершению 
		/// разговора таймером
		/// </summary>
		private void cbTimerActions_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The raw SelectedIndex, -1 when nothing is selected, is stored through SetHCall.
			_data.SetHCall(cbTimerActions.SelectedIndex);
			CheckForEnableApplyButton();
		}

        /// <summary>
		/// (Телефон 1) Сигнализировать о замыкании
		/// </summary>
        private void cbPhone1ON_Checked(object sender, RoutedEventArgs e)
		{
			// Stores whether phone 1 is set to signal closure, as a plain bool.
			_data.SetCbPhone1ON(cbPhone1ON.IsChecked.Value);
			CheckForEnableApplyButton();
		}

        /// <summary>
        /// (Телефон 1) Сигнализировать о размыкании
        /// </summary>
        private void cbPhone1OFF_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the opening counterpart of the phone 1 closure flag; the two flags are set
            // independently.
            _data.SetCbPhone1OFF(cbPhone1OFF.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        #region Входы 1

		/// <summary>
        /// (Телефон 1 -> Входы 1) Режим "Замыкание (из 0 в 1)" -> Событие "Замыкание" (из 0 в 1)
        /// </summary>
        private void InfoDig1_01_Slider_1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to int, so a fractional position such as 2.7 counts as
            // 2. The switch then maps 0..3 to four report options for input 1 of phone 1.
            int value = (int)(sender as Slider).Value;
            switch (value)
            {
                // Case 0 uses a parameterless setter, while the other three cases pass true.
                case 0:
                    InfoDig1_01_Label_1.Content = "Не сообщать";
                    _data.SetRbP1101No();
                    break;
                case 1:
                    InfoDig1_01_Label_1.Content = "Сработал вход 1";
                    _data.SetRbP1101Yes(true);
                    break;
                case 2:
                    InfoDig1_01_Label_1.Content = "Останов станции";
                    _data.SetRbP1101Stop(true);
                    break;
                case 3:
                    InfoDig1_01_Label_1.Content = "Запуск станции";
                    _data.SetRbP1101Start(true);
                    break;
            }
            // Values outside 0..3 match no case, so the label and _data stay as they were, but the
            // Apply check still runs.
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Телефон 2 -> Входы 1) Режим "Замыкание (из 0 в 1)" -> Событие "Замыкание" (из 0 в 1)
        /// </summary>
        private void InfoDig2_01_Slider_1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same four-way mapping as the phone 1 slider, but it writes the SetRbP1201 setters
            // and names input 2 in the label.
            int value = (int)(sender as Slider).Value;
            switch (value)
            {
                case 0:
                    InfoDig2_01_Label_1.Content = "Не сообщать";
                    _data.SetRbP1201No();
                    break;
                case 1:
                    InfoDig2_01_Label_1.Content = "Сработал вход 2";
                    _data.SetRbP1201Yes(true);
                    break;
                case 2:
                    InfoDig2_01_Label_1.Content = "Останов станции";
                    _data.SetRbP1201Stop(true);
                    break;
                case 3:
                    InfoDig2_01_Label_1.Content = "Запуск станции";
                    _data.SetRbP1201Start(true);
                    break;
            }
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Телефон 1 -> Входы 1) Режим "Размыкание (из 1 в 0)" -> Событие "Замыкание" (из размыкания 1 в размыкание 0)
        /// </summary>
        private void InfoDig1_10_Slider_1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same 0..3 mapping for phone 1 in the 1-to-0 mode, writing the SetRbP1110 setters.
            int value = (int)(sender as Slider).Value;
            switch (value)
            {
                case 0:
                    InfoDig1_10_Label_1.Content = "Не сообщать";
                    _data.SetRbP1110No();
                    break;
                case 1:
                    InfoDig1_10_Label_1.Content = "Сработал вход 1";
                    _data.SetRbP1110Yes(true);
                    break;
                case 2:
                    InfoDig1_10_Label_1.Content = "Останов станции";
                    _data.SetRbP1110Stop(true);
                    break;
                case 3:
                    InfoDig1_10_Label_1.Content = "Запуск станции";
                    _data.SetRbP1110Start(true);
                    break;
            }
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Телефон 2 -> Входы 1) Режим "Размыкание (из 1 в 0)" -> Событие "Замыкание" (из размыкания 1 в размыкание 0)
        /// </summary>
        private void InfoDig2_10_Slider_1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same 0..3 mapping for phone 2 in the 1-to-0 mode, writing the SetRbP1210 setters.
            int value = (int)(sender as Slider).Value;
            switch (value)
            {
                case 0:
                    InfoDig2_10_Label_1.Content = "Не сообщать";
                    _data.SetRbP1210No();
                    break;
                case 1:
                    InfoDig2_10_Label_1.Content = "Сработал вход 2";
                    _data.SetRbP1210Yes(true);
                    break;
                case 2:
                    InfoDig2_10_Label_1.Content = "Останов станции";
                    _data.SetRbP1210Stop(true);
                    break;
                case 3:
                    InfoDig2_10_Label_1.Content = "Запуск станции";
                    _data.SetRbP1210Start(true);
                    break;
            }
            CheckForEnableApplyButton();
        }

        #endregion

        #endregion

        #region Вкладка "Общие настройки" -> Страница 2

        /// <summary>
        /// (Телефон 2) Сигнализировать о замыкании
        /// </summary>
        private void cbPhone2ON_Checked(object sender, RoutedEventArgs e)
        {
            // Stores whether phone 2 is set to signal closure, as a plain bool.
            _data.SetCbPhone2ON(cbPhone2ON.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (Телефон 2) Сигнализировать о размыкании
        /// </summary>
        private void cbPhone2OFF_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the opening flag for phone 2, independently of its closure flag.
            _data.SetCbPhone2OFF(cbPhone2OFF.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        #region Входы 2

		/// <summary>
        /// (Телефон 1 -> Входы 2) Режим "Замыкание (из 0 в 1)" -> Событие "Замыкание" (из 0 в 1)
        /// </summary>
        private void InfoDig1_01_Slider_2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Second-page copy of the phone 1, 0-to-1 slider logic: the value is truncated to int,
            // 0..3 select a label and a setter, and other values change nothing but still trigger
            // the Apply check.
            int value = (int)(sender as Slider).Value;
			switch (value)
			{
				case 0:
					InfoDig1_01_Label_2.Content = "Не сообщать";
					_data.SetRbP2101No();
					break;
				case 1:
					InfoDig1_01_Label_2.Content = "Сработал вход 1";
					_data.SetRbP2101Yes(true);
					break;
				case 2:
					InfoDig1_01_Label_2.Content = "Останов станции";
					_data.SetRbP2101Stop(true);
					break;
				case 3:
					InfoDig1_01_Label_2.Content = "Запуск станции";
					_data.SetRbP2101Start(true);
					break;
			}
			CheckForEnableApplyButton();
		}

        /// <summary>
        /// (Телефон 2 -> Входы 2) Режим "Замыкание (из 0 в 1)" -> Событие "Замыкание" (из 0 в 1)
        /// </summary>
        private void InfoDig2_01_Slider_2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
			// Phone 2, 0-to-1 variant on the second page; it writes the SetRbP2201 group.
			int value = (int)(sender as Slider).Value;
			switch (value)
			{
				case 0:
					InfoDig2_01_Label_2.Content = "Не сообщать";
					_data.SetRbP2201No();
					break;
				case 1:
					InfoDig2_01_Label_2.Content = "Сработал вход 2";
					_data.SetRbP2201Yes(true);
					break;
				case 2:
					InfoDig2_01_Label_2.Content = "Останов станции";
					_data.SetRbP2201Stop(true);
					break;
				case 3:
					InfoDig2_01_Label_2.Content = "Запуск станции";
					_data.SetRbP2201Start(true);
					break;
			}
			CheckForEnableApplyButton();
		}

        /// <summary>
        /// (Телефон 1 -> Входы 2) Режим "Размыкание (из 1 в 0)" -> Событие "Замыкание" (из размыкания 1 в размыкание 0)
        /// </summary>
        private void InfoDig1_10_Slider_2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Phone 1, 1-to-0 variant on the second page; it writes the SetRbP2110 group.
            int value = (int)(sender as Slider).Value;
            switch (value)
            {
                case 0:
                    InfoDig1_10_Label_2.Content = "Не сообщать";
                    _data.SetRbP2110No();
                    break;
                case 1:
                    InfoDig1_10_Label_2.Content = "Сработал вход 1";
                    _data.SetRbP2110Yes(true);
                    break;
                case 2:
                    InfoDig1_10_Label_2.Content = "Останов станции";
                    _data.SetRbP2110Stop(true);
                    break;
                case 3:
                    InfoDig1_10_Label_2.Content = "Запуск станции";
                    _data.SetRbP2110Start(true);
                    break;
            }
			CheckForEnableApplyButton();
		}

        /// <summary>
        /// (Телефон 2 -> Входы 2) Режим "Размыкание (из 1 в 0)" -> Событие "Замыкание" (из размыкания 1 в размыкание 0)
        /// </summary>
        private void InfoDig2_10_Slider_2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
			// Phone 2, 1-to-0 variant on the second page; it writes the SetRbP2210 group.
			int value = (int)(sender as Slider).Value;
			switch (value)
			{
				case 0:
					InfoDig2_10_Label_2.Content = "Не сообщать";
					_data.SetRbP2210No();
					break;
				case 1:
					InfoDig2_10_Label_2.Content = "Сработал вход 2";
					_data.SetRbP2210Yes(true);
					break;
				case 2:
					InfoDig2_10_Label_2.Content = "Останов станции";
					_data.SetRbP2210Stop(true);
					break;
				case 3:
					InfoDig2_10_Label_2.Content = "Запуск станции";
					_data.SetRbP2210Start(true);
					break;
			}
			CheckForEnableApplyButton();
		}

        #endregion

        #endregion

        #region Вкладка "Общие настройки" -> Страница 3

        /// <summary>
		/// (GPRS) Первичный статус цифрового выхода 1
		/// </summary>
        private void cbGPRSOut1_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the initial state of digital output 1 straight from the check box.
            _data.SetCbGPRSOut1(cbGPRSOut1.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (GPRS) Первичный статус цифрового выхода 2
        /// </summary>
        private void cbGPRSOut2_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the initial state of digital output 2 straight from the check box.
            _data.SetCbGPRSOut2(cbGPRSOut2.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (GPRS) Тип события 1 на цифровом входе 1
        /// </summary>
        private void FTPDigOn1_Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// This is a two-position slider like the auto-dial ones: 0 selects 0-to-1 and any
			// other value selects 1-to-0, written through the Gprs setters.
			double value = (sender as Slider).Value;
			// "Замыкание (из 0 в 1)"
			if (value == 0)
			{
                FTPDigOn1_Label.Content = "Замыкание (из 0 в 1)";
				_data.SetRbGprs101(true);
			}
			// "Размыкание (из 1 в 0)"
			else
			{
                FTPDigOn1_Label.Content = "Размыкание (из 1 в 0)";
				_data.SetRbGprs110(true);
			}
			CheckForEnableApplyButton();
		}

        /// <summary>
        /// (GPRS) Тип события 2 на цифровом входе 2
        /// </summary>
        private void FTPDigOn2_Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Same two-position mapping for input 2, using SetRbGprs201 and SetRbGprs210.
			double value = (sender as Slider).Value;
			// "Замыкание (из 0 в 1)"
			if (value == 0)
			{
                FTPDigOn2_Label.Content = "Замыкание (из 0 в 1)";
				_data.SetRbGprs201(true);
			}
			// "Размыкание (из 1 в 0)"
			else
			{
                FTPDigOn2_Label.Content = "Размыкание (из 1 в 0)";
				_data.SetRbGprs210(true);
			}
			CheckForEnableApplyButton();
		}

        /// <summary>
        /// (GPRS -> FTP) Действия на ВЫКЛЮЧЕНИЕ цифрового выхода
        /// </summary>
        private void cbGPRS_OFF_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the action flag for switching the output off.
            _data.SetCbGprsOff(cbGPRS_OFF.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
        /// (GPRS -> FTP) Действия на ВКЛЮЧЕНИЕ цифрового выхода
        /// </summary>
        private void cbGPRS_ON_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the action flag for switching the output on, independently of the off flag.
            _data.SetCbGprsOn(cbGPRS_ON.IsChecked.Value);
            CheckForEnableApplyButton();
        }

        /// <summary>
		/// (GPRS -> FTP) Отправлять телеметрию по таймеру
		/// </summary>
        private void cbGPRS_SentByTimer_Checked(object sender, RoutedEventArgs e) 
		{
			// The flag is stored first, and then the dependent controls are updated.
			_data.SetCbGprsSentByTimer(cbGPRS_SentByTimer.IsChecked.Value);
			// TimerRD_actions is enabled exactly when sending by timer is on, so the timer options
			// follow the check box both ways.
			TimerRD_actions.IsEnabled = cbGPRS_SentByTimer.IsChecked.Value;
			CheckForEnableApplyButton();
		}

		/// <summary>
		/// (GPRS -> FTP) Период отправки телеметрии
		/// </summary>
		private void tbGPRSPeriodAutoDial_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Same 1..65535 validation as the auto-dial time box; only the final setter differs.
			TextBox local_tb = sender as TextBox;
			popup1.PlacementTarget = local_tb;

			if (local_tb == null)
				return;

			string text = local_tb.Text;

			if (string.IsNullOrEmpty(text))
			{
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите значение!";
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				EnableButtons();
				return;
			}

			int value;

			// For example, "60" passes, while "0" and "70000" fail and keep the box in the error
			// state.
			if (!int.TryParse(text, out value) || value < 1 || value > 65535)
			{
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите корректное значение! (1..65535)";
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				EnableButtons();
				return;
			}

			local_tb.Foreground = normalForeground;
			local_tb.BorderBrush = normalBorder;
			local_tb.ToolTip = null;
			_errorControls.Remove(local_tb);
			// Only an accepted period reaches SetGprsTmr; a rejected entry leaves the last
			// accepted period in _data.
			_data.SetGprsTmr(int.Parse(local_tb.Text));
			CheckForEnableApplyButton();
			EnableButtons();
		}

		#endregion

		#region Вкладка "Общие настройки" -> Страница 4

        #region Параметры LAN

		#region TextBox

		/// <summary>
		/// (LAN -> Параметры LAN) Порт для станции
		/// </summary>
		private void tbLanPort_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Port validation uses the same 1..65535 rule, so 0 is rejected even though it parses.
			TextBox local_tb = sender as TextBox;
			popup1.PlacementTarget = local_tb;

			if (local_tb == null)
				return;

			string text = local_tb.Text;

			if (string.IsNullOrEmpty(text))
			{
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите значение!";
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				EnableButtons();
				return;
			}

			int value;

			if (!int.TryParse(text, out value) || value < 1 || value > 65535)
			{
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите корректное значение! (1..65535)";
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				EnableButtons();
				return;
			}

			local_tb.Foreground = normalForeground;
			local_tb.BorderBrush = normalBorder;
			local_tb.ToolTip = null;
			_errorControls.Remove(local_tb);
			// For example, "502" is stored as 502; " 502" also passes because TryParse trims
			// whitespace, and int.Parse here does the same.
			_data.SetLanPort(int.Parse(local_tb.Text));
			CheckForEnableApplyButton();
			EnableButtons();
		}

		/// <summary>
		/// (LAN -> Параметры LAN) Порт для ПО
		/// </summary>
		private void tbLanPortController_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The port for the software uses the same pattern as the station port, but a separate
			// setter, so the two ports are validated and stored independently.
			TextBox local_tb = sender as TextBox;
			popup1.PlacementTarget = local_tb;

			if (local_tb == null)
				return;

			string text = local_tb.Text;

			if (string.IsNullOrEmpty(text))
			{
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите значение!";
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				EnableButtons();
				return;
			}

			int value;

			if (!int.TryParse(text, out value) || value < 1 || value > 65535)
			{
				local_tb.Foreground = local_tb.BorderBrush = errorForeground;
				local_tb.ToolTip = "Введите корректное значение! (1..65535)";
				if (!_errorControls.Contains(local_tb))
					_errorControls.Add(local_tb);
				EnableButtons();
				return;
			}

			local_tb.Foreground = normalForeground;
			local_tb.BorderBrush = normalBorder;
			local_tb.ToolTip = null;
			_errorControls.Remove(local_tb);
			// Reached only after the range check, so the stored port is always 1..65535.
			_data.SetLanPortController(int.Parse(local_tb.Text));
			CheckForEnableApplyButton();
			EnableButtons();
		}

		/// <summary>
		/// (LAN -> Параметры LAN) Маска сети
		/// </summary>
		private void tbLanMask_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Unlike the numeric boxes, the address handlers do not re-anchor popup1; a
			// non-TextBox sender is ignored by the null guard.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				// The pattern requires exactly four dot-separated groups of one to three ASCII
				// digits, so signs, inner spaces and a fifth group fail; it does not limit each
				// group to 255.
				Regex reg1 = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");

				// Empty text fails this match too, so an empty mask gets the same tooltip as a
				// malformed one.
				if (!reg1.IsMatch(s))
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильную маску сети!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				// After a successful match, Split yields exactly four all-digit parts, so the
				// int.Parse calls below cannot fail.
				string[] m = s.Split('.');

				int z1 = int.Parse(m[0]);
				int z2 = int.Parse(m[1]);
				int z3 = int.Parse(m[2]);
				int z4 = int.Parse(m[3]);

				if (z1 < 0 || z2 < 0 || z3 < 0 || z4 < 0 || z1 > 255 || z2 > 255 || z3 > 255 || z4 > 255)
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильную маску сети!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				_data.SetLanMask((byte)z1, (byte)z2, (byte)z3, (byte)z4);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// (LAN -> Параметры LAN) IP адрес
		/// </summary>
		private void tbLanIpAddress_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Same format and octet-range validation as the mask box, with an address tooltip and
			// SetLanIp as the target.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				Regex reg1 = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");

				if (!reg1.IsMatch(s))
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильный IP адрес!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				string[] ip = s.Split('.');

				int z1 = int.Parse(ip[0]);
				int z2 = int.Parse(ip[1]);
				int z3 = int.Parse(ip[2]);
				int z4 = int.Parse(ip[3]);

				if (z1 < 0 || z2 < 0 || z3 < 0 || z4 < 0 || z1 > 255 || z2 > 255 || z3 > 255 || z4 > 255)
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильный IP адрес!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				_data.SetLanIp((byte)z1, (byte)z2, (byte)z3, (byte)z4);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// (LAN -> Параметры LAN) IP адрес для ПО
		/// </summary>
		private void tbLanIpAddressController_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Third copy of the address validation, storing the address for the software through
			// SetLanIpController.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				Regex reg1 = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");

				if (!reg1.IsMatch(s))
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильный IP адрес!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				string[] ip = s.Split('.');

				int z1 = int.Parse(ip[0]);
				int z2 = int.Parse(ip[1]);
				int z3 = int.Parse(ip[2]);
				int z4 = int.Parse(ip[3]);

				if (z1 < 0 || z2 < 0 || z3 < 0 || z4 < 0 || z1 > 255 || z2 > 255 || z3 > 255 || z4 > 255)
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильный IP адрес!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				// Only a fully valid address reaches the setter; after a rejection _data keeps the
				// previous one.
				_data.SetLanIpController((byte)z1, (byte)z2, (byte)z3, (byte)z4);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		#endregion

		#endregion

        #region Настройки телефона

        #region TextBox

		/// <summary>
		/// (LAN -> Настройки телефона) Номер для автонабора
		/// </summary>
		private void tbPhoneAutoDialing_TextChanged(object sender, TextChangedEventArgs e) 
		{
			// Phone numbers may be left empty: the checks run only for non-empty text, and an
			// empty string is stored through SetPhoneAutoDialing.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				if (s.Length > 0)
				{
					// An optional leading plus followed by at least one digit: "+123" passes,
					// while "12-34", "+" and "1 2" fail.
					Regex reg = new Regex(@"^\+?[0-9]+$");
					// Length over 20 and a pattern mismatch share one tooltip; a 21-digit string
					// fails on length alone.
					if (s.Length > 20 || !reg.IsMatch(s))
					{
						local_tb.Foreground = local_tb.BorderBrush = errorForeground;
						local_tb.ToolTip = "Длина номера не может быть больше 20 символов или номер введен с ошибками!";
						if (!_errorControls.Contains(local_tb))
							_errorControls.Add(local_tb);
						EnableButtons();
						return;
					}
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				// The raw text, not a cleaned copy, is stored, so a valid number is saved exactly
				// as typed.
				_data.SetPhoneAutoDialing(local_tb.Text);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// (LAN -> Настройки телефона) Номер телефона 1
		/// </summary>
		private void tbPhone1_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Same optional-number rule as the auto-dial number, stored for phone 1.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				if (s.Length > 0)
				{
					Regex reg = new Regex(@"^\+?[0-9]+$");
					if (s.Length > 20 || !reg.IsMatch(s))
					{
						local_tb.Foreground = local_tb.BorderBrush = errorForeground;
						local_tb.ToolTip = "Длина номера не может быть больше 20 символов или номер введен с ошибками!";
						if (!_errorControls.Contains(local_tb))
							_errorControls.Add(local_tb);
						EnableButtons();
						return;
					}
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				// Empty or valid text both end here, so clearing the box stores an empty phone 1
				// number.
				_data.SetPhone1(local_tb.Text);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// (LAN -> Настройки телефона) Номер телефона 2
		/// </summary>
		private void tbPhone2_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Same optional-number rule, stored for phone 2.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				if (s.Length > 0)
				{
					Regex reg = new Regex(@"^\+?[0-9]+$");
					if (s.Length > 20 || !reg.IsMatch(s))
					{
						local_tb.Foreground = local_tb.BorderBrush = errorForeground;
						local_tb.ToolTip = "Длина номера не может быть больше 20 символов или номер введен с ошибками!";
						if (!_errorControls.Contains(local_tb))
							_errorControls.Add(local_tb);
						EnableButtons();
						return;
					}
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				// As for phone 1, an empty box stores an empty string.
				_data.SetPhone2(local_tb.Text);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		#endregion

        #endregion

		#endregion

		#region Вкладка "Общие настройки" -> Страница 5

		#region TextBox

		#region ДинУстр

		/// <summary>
		/// (GSM -> ДинУстр) Логин Устройства
		/// </summary>
		private void tbGPRSLogin_TextChanged(object sender, TextChangedEventArgs e) 
		{
			// Only the length is checked, so any characters are accepted, including an empty
			// login.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				// Eleven characters is the first rejected length; ten still passes.
				if (s.Length > 10)
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Длина не может быть больше 10 символов!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				_data.SetGprsLogin(local_tb.Text);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// (GSM -> ДинУстр) Пароль Устройства
		/// </summary>
		private void tbGPRSPassword_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Same 10-character limit as the login, with no content check.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				if (s.Length > 10)
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Длина не может быть больше 10 символов!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				// The password text is stored exactly as typed once it fits the limit.
				_data.SetGprsPassword(local_tb.Text);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// (GSM -> ДинУстр) Точка входа
		/// </summary>
		private void tbGPRSEntryPoint_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The entry point allows up to 20 characters of any kind, and it may be empty.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				if (s.Length > 20)
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Длина не может быть больше 20 символов!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				_data.SetGprsEntryPoint(local_tb.Text);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		/// <summary>
		/// (GSM -> ДинУстр) IP адрес сервера DNS
		/// </summary>
		private void tbGPRSDNS_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The DNS box uses the same four-octet format and 0..255 range check as the LAN
			// address boxes.
			TextBox local_tb = sender as TextBox;

			if (local_tb != null)
			{
				string s = local_tb.Text;

				Regex reg1 = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");

				if (!reg1.IsMatch(s))
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильный DNS!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				string[] ip = s.Split('.');

				int z1 = int.Parse(ip[0]);
				int z2 = int.Parse(ip[1]);
				int z3 = int.Parse(ip[2]);
				int z4 = int.Parse(ip[3]);

				if (z1 < 0 || z2 < 0 || z3 < 0 || z4 < 0 || z1 > 255 || z2 > 255 || z3 > 255 || z4 > 255)
				{
					local_tb.Foreground = local_tb.BorderBrush = errorForeground;
					local_tb.ToolTip = "Введите правильный DNS!";
					if (!_errorControls.Contains(local_tb))
						_errorControls.Add(local_tb);
					EnableButtons();
					return;
				}

				local_tb.Foreground = normalForeground;
				local_tb.BorderBrush = normalBorder;
				local_tb.ToolTip = null;
				_errorControls.Remove(local_tb);
				_data.SetGprsDns((byte)z1, (byte)z2, (byte)z3, (byte)z4);
				CheckForEnableApplyButton();
				EnableButtons();
			}
		}

		#endregion

		#endregion
		#endregion
	}
}
