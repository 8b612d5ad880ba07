/*
 * Runs a window that adds or edits a serial device record, either a scanner module or an
 * electronic scale. The constructor fills the dropdowns from shared static lists and the machine's
 * current port names. In edit mode it then preselects the stored record's values and remembers its
 * original port. Saving builds a record from the selections, then updates or inserts it and closes
 * the window. Closing refreshes an owning Equipment window, and any save error is shown in a
 * message box while the window stays open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using print_helper.page.Pojo;
using print_helper.util;
using print_helper.widget;
using XAct;

namespace print_helper.page.MainPage
{
    public partial class AddPlant : Window
    {

        /**
         * 0：保存 1：更新
         */
        public int flagUpdataOrAdd = 0;
        /// <summary>
        /// These entries must match the DeviceModels keys exactly, and their order sets the
        /// dropdown indexes that InitUpdata selects by.
        /// </summary>
        public static List<string> plantTypes = new List<string> { "扫描模块", "电子秤" };
        public static List<string> portNameList = new List<string>();
        public static string updataPort = "";
        public static List<string> baudRates = new List<string> { "1200", "9600", "19200", "38400" };
        /// <summary>
        /// This list is loaded once, when the class is first used, so scale models added to the
        /// database later only appear after a restart.
        /// </summary>
        public static List<string> modelNamesList = DBUtil.GetWeighDevice("")
                                .Map(e => e.name)
                                .ToList();
        /// <summary>
        /// The type-change handler and InitUpdata both look up model names here by the selected
        /// device type string.
        /// </summary>
        public static Dictionary<string, List<string>> DeviceModels { get; } = new Dictionary<string, List<string>>
        {
            { "电子秤", modelNamesList },
            { "扫描模块", new List<string> { "F3S","斯图卡SH400","海康机器人读码器" } }
        };
        //更新传入的数据
        public AddPlant(EquipmentVo updataEquipment, int updataOradd)
        {
            //初始化下拉数据
            InitializeComponent();
            InitWeightData();

            // A value of 1 switches to edit mode, and any other value is treated as add.
            flagUpdataOrAdd = updataOradd;
            if (flagUpdataOrAdd == 1)
            {
                // The original port is kept in a static field so that saving can still find the
                // stored row to update.
                updataPort = updataEquipment.port_number;
                InitUpdata(updataEquipment);
            }
        }

        private void InitUpdata(EquipmentVo updataEquipment)
        {
            // IndexOf returns -1 for a value no longer in the list, such as an unplugged port, and
            // that leaves the dropdown with nothing selected.
            int portIndex = portNameList.IndexOf(updataEquipment.port_number);
            PortNameList.SelectedIndex = portIndex;
            int plantTypeIndex = plantTypes.IndexOf(updataEquipment.equipment_type);
            ModelTypeList.SelectedIndex = plantTypeIndex;
            int baudRateIndex = baudRates.IndexOf(updataEquipment.baud_number);
            BaudRateList.SelectedIndex = baudRateIndex;
            // The stored equipment_type must be a DeviceModels key, because the indexer throws for
            // any other value.
            int modelNameIndex = DeviceModels[updataEquipment.equipment_type].IndexOf(updataEquipment.equipment_number);
            ModelNameList.SelectedIndex = modelNameIndex;
            PlantName.Text = updataEquipment.equipment_name;
            PortNameList.IsReadOnly = true;
        }

        public void InitWeightData()
        {
            // The static list is replaced on every construction, so this must run before
            // InitUpdata, which looks up the stored port in it.
            portNameList = SerialPort.GetPortNames().ToList<string>();
            PortNameList.ItemsSource = portNameList;
            ModelTypeList.ItemsSource = plantTypes;
            BaudRateList.ItemsSource = baudRates;
        }
        public static List<string> GetAvailablePorts()
        {
            List<string> availablePorts = new List<string>();
            // The port names are read from the values under this registry key, and the method
            // returns an empty list if the key does not exist.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
            {
                if (key != null)
                {
                    foreach (string valueName in key.GetValueNames())
                    {
                        string portName = (string)key.GetValue(valueName);
                        availablePorts.Add(portName);
                    }
                }
            }
            return availablePorts;
        }

        // 设备类型发生变化时触发的事件处理
        public void DeviceTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                var deviceType = comboBox.SelectedItem as string;
                // Device types not in DeviceModels leave the current model list unchanged.
                if (DeviceModels.TryGetValue(deviceType, out List<string> newModels))
                {
                    ModelNameList.ItemsSource = newModels;
                }
            }
        }
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // This runs after both cancel and save, so the owner reloads whether or not anything
            // changed.
            if (this.Owner is Equipment equipment)
            {
                equipment.Refresh();
            }
        }
        /**
         * 关闭
         */
        public void AddPlantCancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /**
         * 保存
         */
        public void AddPlantOnSave(object sender, RoutedEventArgs e)
        {
            // A dropdown with no selection gives null here, not an empty string.
            EquipmentVo equipmentVo = new EquipmentVo
            {
                port_number = PortNameList?.SelectedValue?.ToString(),
                equipment_type = ModelTypeList?.SelectedValue?.ToString(),
                equipment_number = ModelNameList?.SelectedValue?.ToString(),
                equipment_name = PlantName.Text,
                baud_number = BaudRateList?.SelectedValue?.ToString()
            };
            try
            {
                if (flagUpdataOrAdd == 1)
                {
                    
                    // The port captured at construction is the lookup key, and that same port is
                    // then passed to CloseSerialPort.
                    DBUtil.updataEquipment(equipmentVo, updataPort);
                    SerialPortHelper.CloseSerialPort(updataPort);
                }
                else
                {
                    DBUtil.addEquipment(equipmentVo);
                }
                this.Close();
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
                string message = "";
                // This exact message maps to missing fields and a constraint failure (the port is
                // the key) to a duplicate port; any other failure shows its own message.
                if (errorMessage.Equals("Value must be set."))
                {
                    message = "设备基础信息不可为空";
                } else if (ex is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 19 })
                {
                    message = "串口不可重复添加";
                } else
                {
                    message = errorMessage;
                }
                new CustomerMessageBox(this, "提示", message, MessageBoxButton.OK).ShowDialog();
                // Returning without closing keeps the user's entries so they can be corrected and
                // saved again.
                return;
            }
        }
    }
}
