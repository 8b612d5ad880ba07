/*
 * Lists print tasks filtered by printer, platform and status, and lets the user reprint the
 * selected ones. init fills the three filter lists (installed printers, the platform names held by
 * MainPageState, and a fixed status list with its first entry preselected) and then runs Query.
 * Query rebuilds the view model's list from DBUtil.getOmitTask and rebinds it as DataContext.
 * Reprint sends each selected grid row to CompareManager.Reprint and queries again. Closing only
 * hides the window, so the same instance and its filter choices are reused.
 */
using print_helper.util;
using print_helper.widget;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace print_helper.page.MainPage.Omit
{
    /// <summary>
    /// NotPrintDialog.xaml 的交互逻辑
    /// </summary>
    public partial class NotPrintDialog : Window
    {
        /// <summary>
        /// One view model serves every query; Query replaces its list instead of creating a new
        /// model.
        /// </summary>
        readonly PageDataGridViewModel viewModel = new();

        public NotPrintDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The lists must be filled before Query runs, so that the preselected status is already in
        /// place when the first query reads the filters; sender and args are unused, hence the
        /// nulls.
        /// </summary>
        public void init()
        {
            InitPrinter();
            InitPlatform();
            InitStatus();
            Query(null, null);
        }
        public void InitPrinter()
        {
            List<string> printers = new List<string>();
            // InstalledPrinters yields printer names; they are copied into a List<string> so the
            // combo box can bind to them directly.
            System.Drawing.Printing.PrinterSettings.StringCollection collection = System.Drawing.Printing.PrinterSettings.InstalledPrinters;
            foreach (var item in collection)
            {
                printers.Add(item.ToString());
            }
            this.PrinterList.ItemsSource = printers;
        }

        public void InitPlatform()
        {
            List<string> platforms = new List<string>();
            foreach (var item in MainPageState.GetInstance().PlatformHelperList)
            {
                platforms.Add(item.PlatformName);
            }
            this.PlatformList.ItemsSource = platforms;
        }

        public void InitStatus()
        {
            List<string> status = new List<string>
                {
                    "漏单",
                    "重打中",
                    "已重打"
                };
            this.StatusList.ItemsSource = status;
            // Preselecting this entry makes the first query show only that status.
            this.StatusList.SelectedItem = "漏单";
        }

        /// <summary>
        /// A closed WPF window cannot be shown again, so the close is cancelled and the window
        /// hidden instead.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            //隐藏窗体
            this.Hide();
            e.Cancel = true;
        }


        private void Query(object sender, RoutedEventArgs e)
        {
            // A filter is null when nothing is selected, for example after Clear, and that null is
            // passed on to getOmitTask as is.
            var printer = this.PrinterList?.SelectedValue?.ToString();
            var platform = this.PlatformList.SelectedValue?.ToString();
            var selectedStatus = this.StatusList.SelectedValue?.ToString();
            // The label shown for missed jobs maps to the stored status "打印失败"; the other labels
            // pass unchanged and no selection stays null.
            var status = selectedStatus == "漏单" ? "打印失败" : this.StatusList.SelectedValue?.ToString();
            viewModel.InitList(printer, platform, status);
            
            // DataRecordList has a plain setter, so Refresh (which notifies every property) is
            // what makes existing bindings pick up the new collection.
            viewModel.Refresh();
            this.DataContext = viewModel;
        }
        private void Clear(object sender, RoutedEventArgs e)
        {
            // Only the selections are reset; the grid keeps its rows until the next Query.
            this.PrinterList.SelectedItem = null;
            this.PlatformList.SelectedItem = null;
            this.StatusList.SelectedItem = null;
        }

        private void Reprint(object sender, RoutedEventArgs e)
        {
            // Each failed reprint opens its own modal message, and the loop then carries on with
            // the remaining rows.
            foreach (var item in this.dataGrid.SelectedItems)
            {
                var task = (TaskDocument)item;
                string message = CompareManager.Reprint(task);
                if (!string.IsNullOrEmpty(message))
                {
                    new CustomerMessageBox(this, "重打失败", message, MessageBoxButton.OK).ShowDialog();
                }
            }
            // The grid is reloaded once after all rows, so reprinted tasks show their new status.
            Query(null, null);
        }
    }

    /// <summary>
    /// datagrid数据源
    /// </summary>
    public class PageDataGridViewModel : Stylet.Screen
    {
        /// <summary>
        /// 基础数据集合
        /// </summary>
        public Stylet.BindableCollection<TaskDocument> DataRecordList { get; set; }

        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
        }

        /// <summary>
        /// 初始化基础数据集合 
        /// </summary>
        public void InitList(string printer,string platform,string status)
        {
            DataRecordList = new Stylet.BindableCollection<TaskDocument>();
            // The collection returned from the database becomes the bound list; nothing is raised
            // here, so the caller must refresh the model.
            DataRecordList = DBUtil.getOmitTask(printer, platform, null, status);
          
        }
    }
}
