/*
 * Window that shows the message passed to its constructor in its lbMsg label.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PdfSafeClientGui
{
    /// <summary>
    /// TipWnd.xaml 的交互逻辑
    /// </summary>
    public partial class TipWnd : Window
    {
        public TipWnd(String msg)
        {
            InitializeComponent();
            lbMsg.Content = msg;
        }
    }
}
