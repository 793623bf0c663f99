/*
 * Displays one computed channel as a read-only "name [unit]" line beside its formula, with a
 * status label and a count of values sent. Each SentData call updates the count and starts a short
 * green-bar animation unless one is already running. A DispatcherTimer grows the bar from the
 * left, shrinks it toward the right, then shows the status label again. SetStatus replaces the bar
 * with text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using dmslib;
using System.Windows.Threading;

namespace DataCreator
{
    /// <summary>
    /// Interaction logic for ucNewChannelField.xaml
    /// </summary>
    public partial class ucNewChannelField : UserControl
    {
        public dmslib.NewChannelType newChannel;
        /// <summary>
        /// Bar direction: false while growing from the left edge, true while shrinking toward the
        /// right.
        /// </summary>
        bool rightStatus = false;
        /// <summary>
        /// Kept between runs, so after a completed run the next one starts at 6 rather than 0.
        /// </summary>
        double rectangleWidth = 0;

        private DispatcherTimer timer = new DispatcherTimer();

        public ucNewChannelField(dmslib.NewChannelType newChannel)
        {
            this.newChannel = newChannel;
            InitializeComponent();

            timer.Tick += Timer_Tick;
            // Ticks every 10 ms, and each tick changes the width by 6.
            timer.Interval = TimeSpan.FromSeconds(0.01);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshUC();
        }

        public void RefreshUC()
        {
            tbName.Text = newChannel.name + " [" + newChannel.unit + "]";
            tbFormula.Text = newChannel.formula;
        }

        public void ResetCounter()
        {
            lblCnt.Content = 0;
        }

        /// <summary>
        /// Calls made while an animation is running only update the count.
        /// </summary>
        public void SentData(int sent)
        {
            lblCnt.Content = sent.ToString();
            StartAnimation();
        }

        /// <summary>
        /// Hides the bar but leaves a running timer going; its last tick shows the label again.
        /// </summary>
        public void SetStatus(string status)
        {
            lblStatus.Visibility = Visibility.Visible;
            rcStatus.Visibility = Visibility.Collapsed;
            lblStatus.Content = status;
        }

        void StartAnimation()
        {
            if (!timer.IsEnabled)
            {
                timer.Start();
                // Invoke runs the switch from label to bar on the control's dispatcher.
                this.Dispatcher.Invoke(new Action(() => {
                    lblStatus.Visibility = Visibility.Collapsed;
                    rcStatus.Visibility = Visibility.Visible;
                    lblStatus.Content = "";
                }), null);
            }
        }

        /// <summary>
        /// Starting from width 0, the bar grows 6, 12, … 60 over ten ticks. The eleventh tick flips
        /// rightStatus and anchors the bar to the right. It then shrinks 54 … 6, and the next tick
        /// re-anchors it left, hides it, shows the label and stops the timer with the width left at
        /// 6.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (rightStatus == false)
                {
                    if (rectangleWidth < 60)
                    {
                        rectangleWidth += 6; 
                    }
                    else
                    {
                        rightStatus = true;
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
                        rightStatus = false;
                        rcStatus.HorizontalAlignment = HorizontalAlignment.Left;
                        lblStatus.Visibility = Visibility.Visible;
                        rcStatus.Visibility = Visibility.Hidden;
                        timer.Stop();
                    }
                }
                rcStatus.Width = rectangleWidth;
            }
            catch(ArgumentNullException)
            {
                // An ArgumentNullException during a tick stops the animation instead of letting it
                // tick again.
                timer.Stop();
            }
            
        }
    }
}
