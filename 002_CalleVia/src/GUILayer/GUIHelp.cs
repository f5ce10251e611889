/*
 * Help view control that shows the executing assembly's version in a text box; any exception
 * during construction is logged instead of thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using AsyncLogging;
using Options;

namespace CalleVia.GUILayer
{
    /// <summary>
    /// Interaction logic for Help.xaml
    /// </summary>
    public partial class GUIHelp : System.Windows.Controls.UserControl
    {
        public GUIHelp()
        {
            try
            {
                InitializeComponent();
                // This runs after InitializeComponent, which must create softwareVersionTextBox
                // before its Text can be set.
                softwareVersionTextBox.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log("GUIHelp", OptionState.Main, ex);
            }
        }
    }
}
