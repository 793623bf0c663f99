/*
 * Tests one data port in a window: a LoadConfig dialog supplies the config file and port, then the
 * port is built from that file, started, and its raw traffic and channel values are shown.
 * ReloadView stops and unhooks any running port, re-reads the file, finds the same port again,
 * starts a new one and fills one row per channel. A 100 ms timer then calls UpdateData from a
 * thread-pool thread to refresh those rows. Raw data text and list rebinding are passed to the UI
 * thread through the Dispatcher.
 */
using CloudExport.Common;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.DataPorts;
using CloudExport.DataReader.Models;
using CloudExport.Toolbox.Models;
using Microsoft.Win32;
using NLog;
using mivira;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CloudExport.Toolbox.Views
{
	/// <summary>
	/// Interaction logic for DataPortTester.xaml
	/// </summary>
	public partial class DataPortTester : Window
	{
		private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

		private AppConfig? appConfig;

        private string filepath = string.Empty;
        private PortConfig_Base? selectedPort = null;
		private List<UnitData> unitData = new List<UnitData>();

        PortConfig_Base portConfig;
		DataPortBase? port;
        /// <summary>
        /// Created stopped; ReloadView starts it, and its Elapsed handler runs off the UI thread.
        /// </summary>
        private System.Timers.Timer timer100ms = new System.Timers.Timer(TimeSpan.FromMilliseconds(100));

        public DataPortTester()
		{
			InitializeComponent();

			// Sends output of the NLog target named wpfTextBox into this window's log box; if no
			// such target exists, nothing is redirected.
			var textBox = LogManager.Configuration.FindTargetByName("wpfTextBox") as WpfTextBoxTarget;

			if (textBox != null)
				textBox.TextBox = TbLog;

			timer100ms.Elapsed += Timer100ms_Elapsed;

		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			LoadConfig();
		}

		private void LoadConfig()
        {
            LoadConfig loadConfig = new LoadConfig();
			loadConfig.Owner = this;

            // A cancelled dialog closes this window at once, so no port is ever started.
            if ( loadConfig.ShowWindow(out string selFile, out PortConfig_Base selPort) )
            {
                filepath = selFile;
                selectedPort = selPort;
                appConfig = loadConfig.AppConfig;
                ReloadView();
            }
            else
			{
                Close();
			}
        }

        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            ReloadView();

        }

        private void ReloadView()
		{

            // The old port is stopped and its RawData handler removed first, so repeated reloads
            // do not leave several ports writing into the raw data box.
            if (port != null)
            {
                port.Stop();
                port.DataConnector.RawData -= Port_RawData;
                port = null;
            }

            TbFilepath.Text = filepath;
            TbRawData.Text = string.Empty;
			TbLog.Text = string.Empty;

            var oldConfig = appConfig;
            // The file is read again on every reload, so edits saved since the last load take
            // effect.
            appConfig = Configs.ConvertStringToAppConfig(File.ReadAllText(filepath));

			if (appConfig is null)
				return;

			if (appConfig.DataPorts.Count == 0 && appConfig.DataPorts2.Count == 0)
			{
				MessageBox.Show("No data ports defined!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// On a reload the port is taken again from the file just read, at the place it had
			if (oldConfig != null)
			{
				// The port is matched by position: if it was at index i in the old DataPorts,
				// index i of the new DataPorts is used, else index j of DataPorts2. If it was
				// third in DataPorts (i = 2) and the new list has two entries, ElementAtOrDefault
				// gives null and the error is shown.
				int i = oldConfig.DataPorts.IndexOf(selectedPort!);
				int j = oldConfig.DataPorts2.IndexOf(selectedPort!);
				selectedPort = i >= 0 ? appConfig.DataPorts.ElementAtOrDefault(i) : appConfig.DataPorts2.ElementAtOrDefault(j);
				if (selectedPort is null)
				{
					MessageBox.Show("The data port is no longer in the file!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}


			portConfig = selectedPort;


			port = DataPortBase.New(portConfig.PortType.ToString(), portConfig, "CloudLicenseId", new MiviRa(), "");
			port.Start();

			port.DataConnector.RawData += Port_RawData;

			TbPort.Text = port.LoggerPrefix;
			TbConnection.Text = port.ConnectionInfo;

            unitData.Clear();

			// Rows follow unit order, then channel order, which is the same walk UpdateData uses
			// to index rows.
			foreach (Unit unit in port.Units)
            {
                foreach( Channel channel in unit.Channels )
                {
                    unitData.Add(new UnitData(unit.Name, unit.UId, channel.ChannelConfig.ChannelUId, channel.ChannelConfig.Name, channel.ChannelConfig.Unit, channel.GetValue(true)));
                }
            }

			// Clearing ItemsSource first makes the list view re-read the same list object.
			lvData.ItemsSource = null;
			lvData.ItemsSource = unitData;

            timer100ms.Start();

        }

		private void Port_RawData(object? sender, string data)
		{

			// Invoke blocks the thread raising RawData until the text is appended.
			Dispatcher.Invoke(() =>
			{
				TbRawData?.AppendText(data);
				TbRawData?.ScrollToEnd();
			});

		}


		private void UpdateData()
		{
			if (port is null)
				return;

			// x counts rows across all units, so updating assumes the port still reports the same
			// units and channels, in the same order, as when the list was built.
			int x = 0;
			// The list is rebuilt from all units when it is empty, otherwise updated row by row
			bool rebuild = unitData.Count == 0;

			foreach (Unit unit in port.Units)
            {
                if (rebuild)
                {
                    foreach (Channel channel in unit.Channels)
                    {
                        unitData.Add(new UnitData(unit.Name, unit.UId, channel.ChannelConfig.ChannelUId, channel.ChannelConfig.Name, channel.ChannelConfig.Unit, channel.GetValue(true)));
                    }

                    // When rebuilding, the list is rebound on the UI thread after each unit.
                    Dispatcher.Invoke(() =>
                    {
                        lvData.ItemsSource = null;
                        lvData.ItemsSource = unitData;
                    });
                }
                else
                {
                    foreach (Channel channel in unit.Channels)
                    {
                        // Existing row objects are changed in place; the binding is not reset on
                        // this path.
                        unitData[x].UnitName = unit.Name;
                        unitData[x].UnitUId = unit.UId;
                        unitData[x].ChannelName = channel.ChannelConfig.Name;
                        unitData[x].ChannelUnit = channel.ChannelConfig.Unit;
                        unitData[x].Value = channel.GetValue(true);

                        x++;
                    }

                }
            }

		}

        private void Timer100ms_Elapsed(object? sender, ElapsedEventArgs e)
		{
			UpdateData();

        }

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void BtnStop_Click(object sender, RoutedEventArgs e)
		{
			// Only the port is stopped; the timer keeps calling UpdateData, and Reload starts a
			// new port.
			port?.Stop();

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
			// Stops the port when the window closes.
			port?.Stop();
        }
    }
}
