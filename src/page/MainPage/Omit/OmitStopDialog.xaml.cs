/*
 * Shows a filterable list of print tasks fetched by DBUtil.getOmitStopTask. The printer drop-down
 * is filled from the printers installed on this machine, and the platform drop-down from the
 * platform list in the MainPageState singleton. Query reads both selections, fetches the matching
 * records and binds them to the grid through one view model. Call init before showing the window
 * so that both lists are filled and a first query has run. Closing only hides the window, so the
 * same instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using print_helper.api;
using print_helper.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XSystem;
using Stylet;
using print_helper.page.MainPage.Omit;
using System.Drawing.Printing;

namespace print_helper.page.MainPage.Omit
{
    /// <summary>
    /// OmitStopDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OmitStopDialog : Window
    {

        /// <summary>
        /// Kept for the window's lifetime; each Query replaces its record list instead of creating
        /// a new model.
        /// </summary>
        private OmitStopDataGridViewModel viewModel = new OmitStopDataGridViewModel();
        public OmitStopDialog()
        {
            InitializeComponent();
        }

        public void init()
        {

            InitPrinter();
            InitPlatform();
            Query(null, null);
        }

        private void Query(object sender, RoutedEventArgs e)
        {
            // A filter with nothing selected is sent as an empty string; the two trailing empty
            // arguments are passed unchanged on every call.
            String printer = PrinterList.SelectedValue != null ? PrinterList.SelectedValue.ToString() : "";
            String platform = PlatformList.SelectedValue != null ? PlatformList.SelectedValue.ToString() : "";
            this.viewModel.DataRecordList = DBUtil.getOmitStopTask(printer, platform, "","");
            this.viewModel.Refresh();
            // Assigned after Refresh on each query, so the grid is bound even on the first call
            // from init.
            this.DataContext = viewModel;
        }


        public void InitPrinter()
        {
            List<string> list = new List<string>();
            // InstalledPrinters yields printer names as strings, which become the filter values
            // passed to Query.
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                list.Add(printerName);
            }
            this.PrinterList.ItemsSource = list;
        }

        public void InitPlatform()
        {
            // Reads the shared platform list from the main page state; only the names are copied
            // into the drop-down.
            List<PlatformHelper> platformHelperList = print_helper.page.MainPage.MainPageState.GetInstance().PlatformHelperList;
            List<string> list = new List<string>();
            foreach (var item in platformHelperList)
            {
                list.Add(item.PlatformName);
            }
            this.PlatformList.ItemsSource = list;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            this.Hide();            // 隐藏弹出窗口
            // Cancelling the close keeps the window and its filter selections alive for the next
            // time it is shown.
            e.Cancel = true;        // 取消关闭
        }
    }


    /// <summary>
    /// Stylet screen holding the grid rows and the selected row; rows are assigned whole by
    /// OmitStopDialog.Query.
    /// </summary>
    public class OmitStopDataGridViewModel : Screen
    {

        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();

        }

        public BindableCollection<TaskDocument> DataRecordList { set; get; }

        public TaskDocument SelectedDataRecord { set; get; }

    }

}
