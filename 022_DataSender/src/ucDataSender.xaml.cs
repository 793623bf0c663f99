/*
 * Shows the status of a DataSenderPort. The constructor subscribes to the port's count, status and
 * sent events, and Loaded starts the sender with the repeater flag and period and sets the port as
 * DataContext. Count and status texts go through Dispatcher.Invoke so the labels are updated on
 * their own thread. Each sent event starts a bar animation driven by a 10 ms DispatcherTimer: the
 * bar grows from the left, shrinks toward the right, then hides, and the status label returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using dmslib;
namespace DataSender
{
    /// <summary>
    /// Interakční logika ucDataSender.xaml
    /// </summary>
    public partial class ucDataSender : UserControl
    {
        DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Direction of the animation: false while the bar grows and true while it shrinks.
        /// </summary>
        bool shrinking = false;
        public DataSenderPort dataSenderPort;
        double rectangleWidth = 0;
        bool dataRepeater=false;
        int period = 0;
        public ucDataSender(DataSenderPort dataSenderPort, bool dataRepeater, int period, int nrOfImportantDigits)
        {
            InitializeComponent();
            this.dataSenderPort = dataSenderPort;
            this.dataRepeater = dataRepeater;
            this.period = period;
            dataSenderPort.dataSent += new DataSenderPort.DataSent(ucdst_dataSent);
            dataSenderPort.dataSenderStatus += new DataSenderPort.DataSenderStatus(ucdst_dataSenderStatus);
            dataSenderPort.dataCnt += new DataSenderPort.DataCnt(ucdst_dataCnt);
            dataSenderPort.nrOfImportantDigits = nrOfImportantDigits;
            timer.Tick += new EventHandler(Timer_Tick);
            timer.Interval = TimeSpan.FromSeconds(0.01);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            dataSenderPort.SenderInit(dataRepeater, period);
            this.DataContext = dataSenderPort;
        }

        private void ucdst_dataCnt(string cnt)
        {
            lblCnt.Dispatcher.Invoke(
                new Action(() =>
                {
                    lblCnt.Content = cnt;
                })
                );
        }

        private void ucdst_dataSenderStatus(string status)
        {
            lblStatus.Dispatcher.Invoke(
                new Action(() => {
                    lblStatus.Content = status;
                })
                );
        }

        private void ucdst_dataSent()
        {
            StartAnimation();
        }
        private void StartAnimation()
        {
            // A send that arrives while the animation is running does not restart it.
            if (!timer.IsEnabled)
            {
                timer.Start();
                this.Dispatcher.Invoke(
                new Action(() =>
                {
                    lblStatus.Visibility = Visibility.Collapsed;
                    rcStatus.Visibility = Visibility.Visible;
                    lblStatus.Content = "";
                })
                );
            }
        }
        /// <summary>
        /// Trace: on the first run the width grows from 0 to 60 in steps of 6, which takes 10
        /// ticks. The next tick sets the bar to shrink and anchors it right, and 9 ticks bring it
        /// to 6. The following tick resets the controls and stops the timer. The width stays at 6,
        /// so later runs grow from 6.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try { 
            if (!shrinking)
            {
                if (rectangleWidth < 60)
                {
                    rectangleWidth += 6;
                }
                else
                {
                    shrinking = true;
                    rcStatus.HorizontalAlignment = HorizontalAlignment.Right;
                }
            }
            else
            {
                if (rectangleWidth > 6)
                {
                    rectangleWidth -= 6;
                }
                else
                {
                    shrinking = false;
                    rcStatus.HorizontalAlignment = HorizontalAlignment.Left;
                    lblStatus.Visibility = Visibility.Visible;
                    rcStatus.Visibility = Visibility.Hidden;
                    timer.Stop();
                }
            }
            rcStatus.Width = rectangleWidth;
            }
            catch (ArgumentNullException)
            {
                // The timer stops here so that the failing tick does not repeat.
                timer.Stop();
            }
        }
    }
}
