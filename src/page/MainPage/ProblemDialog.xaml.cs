/*
 * Lets the user filter task records and reprint them. The four drop-down lists and the search box
 * are turned into a TaskProblemVo, which is handed to the one PageDataGridViewModel, and that
 * model is then bound as DataContext. Init fills the lists and selects their first entries before
 * the first query, because Query reads the current selections. Reprint and Clear both end by
 * querying again, so the grid reloads. Double-clicking a column header sorts the grid's default
 * view, and the direction flips on each sort. Closing only hides the window, so the same instance
 * and its selections stay for the next showing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using print_helper.page.Pojo;
using print_helper.util;
using print_helper.widget;
using XAct;

namespace print_helper.page.MainPage
{
    /// <summary>
    /// ProblemDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ProblemDialog : Window
    {
        /// <summary>
        /// Direction for the next header sort. All columns share it, so it flips on each sort
        /// whichever column is chosen.
        /// </summary>
        private bool isAscending = true;
        /// <summary>
        /// The only view model this window uses; Query refills it and binds it again as
        /// DataContext.
        /// </summary>
        private PageDataGridViewModel ViewModel = new PageDataGridViewModel();

        /// <summary>
        /// Entries shown in the source list. Index 0 is selected by default, and the selected text
        /// is sent as the query's source value.
        /// </summary>
        public List<string> SourceTypeList = new List<string> { "全部", "扫描模块", "平台组件" };

        public ProblemDialog()
        {
            InitializeComponent();
            Init();
        }

        public void Init() {
            InitPrinterList();
            InitPlatformList();
            InitSourceList();
            InitDateList();
            // Selections are set before Query because Query reads them. The date and source lists
            // pick their first entry in their own init methods.
            PrinterList.SelectedIndex = 0;
            PlatformList.SelectedIndex = 0;
            Query();
        }

        public void InitPrinterList() { 
            // InstalledPrinters is a non-generic collection of printer names, hence the Cast to
            // string.
            var list = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            // An extra entry goes in at index 0, ahead of the installed printers, and it is what
            // SelectedIndex = 0 picks.
            list.Insert(0, "全部");
            PrinterList.ItemsSource = list;
        }

        public void InitPlatformList() {
            // Platform names come from the shared MainPageState instance, in its list order, with
            // the same extra entry put first.
            var list = MainPageState.GetInstance()
                .PlatformHelperList
                .Map(e => e.PlatformName)
                .ToList();
            list.Insert(0,"全部");
            PlatformList.ItemsSource = list;
        }

        //填充时间列表
        public void InitDateList() {
            // Value, not Name, is what Query sends as the date filter.
            DateList.ItemsSource = new List<DateItem>
            {
                new DateItem {Name =  "今日", Value = "0"},
                new DateItem {Name =  "近三天", Value= "2" },
                new DateItem {Name =  "近一周", Value = "6" }
            };
            DateList.SelectedIndex = 0;
        }

        //填充回传来源列表
        public void InitSourceList() {
            SourceList.ItemsSource = SourceTypeList;
            SourceList.SelectedIndex = 0;
        }

        /// <summary>
        /// Cancelling the close and hiding the window keeps this instance, with its selections and
        /// results, for the next time it is shown.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }

        private void OnCloseDialog(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down and throws otherwise, hence the
            // check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Query(object sender, RoutedEventArgs e)
        {
            Query();
        }

        private void Query()
        {
            // Missing selections fall back to empty text, and a missing date item falls back to
            // "0", which is the first date entry's value.
            var taskProblemVo = new TaskProblemVo
            {
                printer = PrinterList?.SelectedValue?.ToString() ?? string.Empty,
                platform = PlatformList?.SelectedValue?.ToString() ?? string.Empty,
                date = (DateList?.SelectedItem as DateItem)?.Value ?? "0",
                source = SourceList?.SelectedValue?.ToString() ?? string.Empty,
                searchNo = SearchNO.Text
            };

            ViewModel.InitList(taskProblemVo);
            // DataRecordList raises no change notice when it is replaced, so Refresh tells every
            // binding on the view model to read again.
            ViewModel.Refresh();
            DataContext = ViewModel;
        }

        /// <summary>
        /// Resets the printer, platform and date selections and the search text, then queries; the
        /// source selection is left as it is.
        /// </summary>
        private void Clear(object sender, RoutedEventArgs e)
        {
            PrinterList.SelectedIndex = 0;
            PlatformList.SelectedIndex = 0;
            DateList.SelectedIndex = 0;
            SearchNO.Text = "";
            Query();
        }

        private void Reprint(object sender, RoutedEventArgs e)
        {
            // Selected rows are reprinted one at a time. A non-empty message from
            // CompareManager.Reprint means that row failed and opens a modal box, which pauses the
            // loop until the box is closed.
            foreach (var i in dataGrid.SelectedItems)
            {
                var item = (TaskDocument)i;
                string message = CompareManager.Reprint(item);
                if (!string.IsNullOrEmpty(message))
                {
                    new CustomerMessageBox(this, "重打失败", message, MessageBoxButton.OK).ShowDialog();
                }
            }
            // Querying again afterwards reloads the grid with whatever the reprints changed.
            Query();
        }



        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject source = (DependencyObject)e.OriginalSource;
            // Climbs the visual tree from the clicked element. A double-click inside a cell
            // reaches the root and ends with null, so it sorts nothing.
            while (source != null && !(source is DataGridColumnHeader))
            { 
                source = VisualTreeHelper.GetParent(source);
            }

            // The filler header right of the last column has no Column, so it does not sort.
            if (source is DataGridColumnHeader && ((DataGridColumnHeader)source).Column != null)
            {
                string sortMemberPath = ((DataGridColumnHeader)source).Column.SortMemberPath;
                SortDataGrid(sortMemberPath);
            }
        }


        private void SortDataGrid(string sortMember)
        {
            // Sorting acts on the default view of the current items source, so the underlying
            // collection keeps its order.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            if (isAscending)
            {
                // Clearing first keeps a single sort key, so the chosen column replaces any
                // earlier one.
                dataView.SortDescriptions.Clear();
                dataView.SortDescriptions.Add(new SortDescription(sortMember, ListSortDirection.Ascending));
            }
            else
            {
                dataView.SortDescriptions.Clear();
                dataView.SortDescriptions.Add(new SortDescription(sortMember, ListSortDirection.Descending));
            }
            isAscending = !isAscending; //更改排序方向
        }

    }

    /// <summary>
    /// Label and filter value for one entry of the date list.
    /// </summary>
    public class DateItem
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public DateItem(string name,string value) {
            Name = name;
            Value = value;
        }

        public DateItem() { 
        }
    }
}
