/*
 * Lists the stored devices and lets the user add, edit or delete one. AddPlant opens as a modal
 * dialog owned by this window, and deleting reloads the list from the database at once.
 */
using System.ComponentModel;
using System.Windows;
using print_helper.page.Pojo;
using print_helper.util;
using print_helper.widget;

namespace print_helper.page.MainPage
{
    /// <summary>
    /// The device list. One static instance (MainWindow.equipment) is shown again and again, so
    /// closing only hides it.
    /// </summary>
    public partial class Equipment : Window
    {
        public Equipment()
        {
            InitializeComponent();
            Refresh();
        }

        /// <summary>
        /// Reloads the list; AddPlant calls it when it closes.
        /// </summary>
        public void Refresh()
        {
            EquipmentList.ItemsSource = DBUtil.selectPlants();
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            new AddPlant(null, 0) { Owner = this }.ShowDialog();
        }

        private void OnEditClick(object sender, RoutedEventArgs e)
        {
            // Edit and delete both need a selected row; without one they only show the 请选择设备
            // prompt.
            if (EquipmentList.SelectedItem is EquipmentVo equipmentVo)
            {
                new AddPlant(equipmentVo, 1) { Owner = this }.ShowDialog();
            }
            else
            {
                new CustomerMessageBox(this, "提示", "请选择设备", MessageBoxButton.OK).ShowDialog();
            }
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            if (EquipmentList.SelectedItem is EquipmentVo equipmentVo)
            {
                DBUtil.deleteEquipment(equipmentVo);
                // Besides removing the database row, this closes the device's serial port, and the
                // list is then reloaded so the deleted row disappears.
                SerialPortHelper.CloseSerialPort(equipmentVo.port_number);
                Refresh();
            }
            else
            {
                new CustomerMessageBox(this, "提示", "请选择设备", MessageBoxButton.OK).ShowDialog();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            //隐藏窗体
            this.Hide();
            // Cancelling the close keeps the window usable, because WPF cannot show a window again
            // once it has actually closed.
            e.Cancel = true;
        }
    }
}
