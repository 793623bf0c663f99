/*
 * Lets the user try a formula before it is used. On load it finds every channel code and saved
 * constant that occurs in the formula text, builds one editable value row per channel (default 1),
 * and evaluates once. The "=" button rebuilds the parameter set from the edited rows and evaluates
 * again. Calculate is the only place that sets canCalculate, which ShowWindow and FastTest return
 * after the modal dialog closes.
 */
using dct;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace DataCreator
{
    /// <summary>
    /// Interaction logic for TestFormula.xaml
    /// </summary>
    public partial class TestFormula : Window
    {
        DataCreatorSaveType dataCreatorSaves;
        List<List<ChannelWithCodeType>> allChannels;
        MathParser mp = new MathParser();
        string formula;
        /// <summary>
        /// Becomes true after any evaluation that yields a finite number; nothing here sets it back
        /// to false.
        /// </summary>
        bool canCalculate = false;
        /// <summary>
        /// When true, Window_Loaded closes the dialog right after a successful first evaluation.
        /// </summary>
        bool fastTest = false;
        LngDictionary dictionary;

        public TestFormula(List<List<ChannelWithCodeType>> allChannels, DataCreatorSaveType dataCreatorSaves, string formula, LngDictionary dictionary)
        {
            this.dictionary = dictionary;
            this.allChannels = allChannels;
            this.dataCreatorSaves = dataCreatorSaves;
            this.formula = formula;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tbFormula.Text = formula;
            foreach (var model in allChannels)
            {
                foreach (var item in model)
                {
                    // A plain substring test, so a code counts as used wherever its text appears
                    // in the formula.
                    if (formula.Contains(item.code))
                    {
                        ucChannelValueField parameter = new ucChannelValueField();
                        parameter.lblUnitName.Content = item.channel.unitNameUser;
                        parameter.lblChannelName.Content = item.channel.channelNameUser;
                        parameter.lblCode.Content = item.code;
                        // Every channel starts at 1, both in its row and in the parser, so the
                        // first evaluation runs without user input.
                        parameter.tbValue.Text = "1";
                        mp.Parameters.Add(item.code, 1);
                        spParameters.Children.Add(parameter);

                        // Each row grows the window by 24 and moves it up by 12 to keep it
                        // centred; starting from 200, growth stops after the thirteenth row at
                        // 512.
                        if (Height < 500)
                        {
                            Height += 24;
                            Top -= 12;
                        }
                    }
                }
            }
            foreach (var item in dataCreatorSaves.constants)
            {
                if (formula.Contains(item.name))
                    mp.Parameters.Add(item.name, item.value);
            }

            Calculate();

            // If the first evaluation fails, the window stays open so the user can see the error
            // and edit the values.
            if (fastTest && canCalculate)
            {
                Close();
            }
        }

        /// <summary>
        /// Shows the dialog modally and reports whether any evaluation produced a finite result.
        /// </summary>
        public bool ShowWindow()
        {
            ShowDialog();
            return canCalculate;
        }

        public bool FastTest()
        {
            fastTest = true;
            ShowDialog();
            return canCalculate;
        }

        private void btnCalculate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parameters are rebuilt from scratch so each code takes the current text of its
                // row, and the constants are added again below.
                mp.Parameters.Clear();
                foreach (object item in spParameters.Children)
                {
                    if (item is ucChannelValueField)
                    {
                        ucChannelValueField parameter = item as ucChannelValueField;
                        // Commas become dots before invariant parsing, so "2,5" and "2.5" both
                        // give 2.5; text that is not a number throws and lands in the catch below.
                        mp.Parameters.Add(parameter.lblCode.Content.ToString(), Convert.ToDouble(parameter.tbValue.Text.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                foreach (var item in dataCreatorSaves.constants)
                {
                    if (formula.Contains(item.name))
                        mp.Parameters.Add(item.name, item.value);
                }

                Calculate();
            }
            catch
            {
                tbResult.Text = dictionary.Translate("Error!");
                tbResult.Foreground = Brushes.Red;
            }
        }

        private bool Calculate()
        {
            double result = 0;
            try
            {
                string msg = "";
                // A false return shows the parser's message and leaves tbResult and canCalculate
                // unchanged.
                if (!mp.Calculate(formula, out result, out msg, 0))
                {
                    MessageBox.Show("Calculate: " + msg);
                    return false;
                }

                tbResult.Text = result.ToString();
                tbResult.Foreground = Brushes.Black;
                // Infinite or NaN results are still displayed, but they do not count as a
                // successful test.
                if (double.IsInfinity(result) || double.IsNaN(result))
                    return false;
                canCalculate = true;
                return true;
            }
            catch
            {
                tbResult.Text = dictionary.Translate("Error!");
                tbResult.Foreground = Brushes.Red;
                MessageBox.Show(dictionary.Translate(@"ErrorOccuredWhileCalculatingCheckSyntax!"), dictionary.Translate(@"Error!"));
                return false;
            }
        }
    }
}
