using System.Runtime.InteropServices;

namespace print_helper.util
{
    /// <summary>
    /// P/Invoke declarations for the native HTML printing library, loaded from the relative path
    /// hc-print-dll; the summaries pair InitPrintLib with FreePrintLib.
    /// </summary>
    class NorvitoPrint
    {
        /// <summary>
        /// Field order must match the native struct; C# structs default to sequential layout.
        /// Example: A4 at 210 x 297 mm is sWidth 2100, sHeight 2970.
        /// </summary>
        public struct PAGE_SETTING
        {
            public short sWidth;    //单位: 0.1 mm
            public short sHeight;   //单位: 0.1 mm
            /// <summary>
            /// Marshals by default as a 4-byte Win32 BOOL, not a 1-byte value.
            /// </summary>
            public bool bLandscape; //true: 横向 false: 纵向
        }

        /// <summary>
        /// Used for margin and padding, which the print docs give in pixels on a 595 x 842 A4 page.
        /// </summary>
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        //文档相对裁剪时，纸张切割后的偏移值
        public struct SIZE
        {
            public int cx;
            public int cy;
        }

        /// <summary>
        /// Strings marshal as UTF-16 pointers because of CharSet.Unicode, and field order must stay
        /// identical to the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINT_SETTING
        {
            public string printerName;		// 打印机完整名称
            public string documentName;		// Web打印文档名称
            public string outputFile;		// 需要输出的文件路径，如果该路径为非空字符串生成PDF文件，该值为NULL则什么也不做
            public PAGE_SETTING pageSetting;		// 打印页面设置
            public RECT margin;				// 打印边距，物理边距指的是实际打印内容距离打印纸上/下/左/右的最小边
            public RECT padding;			// 打印模式下Page的补白，补白区域不会被使用
            public SIZE offset;				// 打印时辅助偏移量，用于矫正物理边距误差等，正值向右(下)，负值向左(上)
            public bool clip;				// 否自动裁剪,如false则表示不进行裁剪
            /// <summary>
            /// With singlePage the caller makes one PrintDocumentEx2 call per sheet, so 100 sheets
            /// means 100 calls.
            /// </summary>
            public bool singlePage;			// 以单张方式打印，如共需打印100张，则调用100次 PrintDocumentEx2
            /// <summary>
            /// A percentage: 100 prints at full size, 50 at half size.
            /// </summary>
            public int thumbnail;			// 文档打印时的缩略图百分比 100 标准 50 代表50%
        }

        /// <summary>
        /// One element per document in the printDocs array passed to PrintDocumentEx2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINT_DOC_HTML
        {
            public string mainHtml;			// 主文档的HTML
            public string foregroundHtml;	// 前景HTML内容，所有页面的前景必须相同
        }

        /// <summary>
        /// 初始化打印驱动库
        /// </summary>
        /// <returns>true表示成功 false表示失败</returns>
        [DllImport("hc-print-dll/NorvitoPrint.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool InitPrintLib();

        /// <summary>
        /// 释放打印驱动库相关的内存和文件锁
        /// </summary>
        [DllImport("hc-print-dll/NorvitoPrint.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void FreePrintLib();

        /// <summary>
        /// 打印文档
        /// </summary>
        /// <param name="lpszPrinterName">Windows打印机名称</param>
        /// <param name="lpszDocumentName">打印任务名称</param>
        /// <param name="pageSetting">页面设置</param>
        /// <param name="rcMargin">页面物理边距(单位: 像素 A4: 595 x 842)</param>
        /// <param name="rcPadding">页面补白区域(单位: 像素 A4: 595 x 842)</param>
        /// <param name="szOffset">打印机偏移量(单位: 像素)</param>
        /// <param name="bClip">是否执行智能打印</param>
        /// <param name="bSinglePage">是否分页打印</param>
        /// <param name="thumbnail">缩略值</param>
        /// <param name="printHtmlBodys">
        ///     打印数据源列表(格式: <body>数据内容</body>) 
        ///     为了提高性能，如从文件加载，请使用接口PrintDocumentEx
        /// </param>
        /// <param name="strErrorMsg">错误消息</param>
        [DllImport("hc-print-dll/NorvitoPrint.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool PrintDocument(
            string lpszPrinterName,
            string lpszDocumentName,
            ref PAGE_SETTING pageSetting,
            ref RECT rcMargin,
            ref RECT rcPadding,
            ref SIZE szOffset,
            bool bClip,
            bool bSinglePage,
            int thumbnail,
            string[] printHtmlBodys,
            [MarshalAs(UnmanagedType.BStr)] out string strErrorMsg);

        /// <summary>
        /// 打印文档
        /// </summary>
        /// <param name="lpszPrinterName">Windows打印机名称</param>
        /// <param name="lpszDocumentName">打印任务名称</param>
        /// <param name="lpszOutputFile">输出文件路径 支持.pdf .png .jpg格式</param>
        /// <param name="pageSetting">页面设置</param>
        /// <param name="rcMargin">页面物理边距(单位: 像素 A4: 595 x 842)</param>
        /// <param name="rcPadding">页面补白区域(单位: 像素 A4: 595 x 842)</param>
        /// <param name="szOffset">打印机偏移量(单位: 像素)</param>
        /// <param name="bClip">是否执行智能打印</param>
        /// <param name="bSinglePage">是否分页打印</param>
        /// <param name="thumbnail">缩略值</param>
        /// <param name="printHtmlBodys">打印数据源列表(<body></body>)</param>
        /// <param name="strErrorMsg">错误消息</param>
        [DllImport("hc-print-dll/NorvitoPrint.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool PrintDocumentEx(
            string lpszPrinterName,			// 打印机名称
            string lpszDocumentName,			// 打印任务名称
            string lpszOutputFile,
            ref PAGE_SETTING pageSetting,	  // 页面设置
            ref RECT rcMargin,				  // 页面物理边距
            ref RECT rcPadding,				  // 页面补白区域 
            ref SIZE szOffset,				  // 保证切割位置的准确 
            bool bClip,						  // 是否自动切割打印
            bool bSinglePage,				  // 是否分页打印
            int thumbnail,
            string[] printHtmlBodys,			  // 打印数据源列表(<body></body>)
            [MarshalAs(UnmanagedType.BStr)] out string strErrorMsg);

        /// <summary>
        /// 打印文档
        /// </summary>
        /// <param name="printSetting">打印参数</param>
        /// <param name="strErrorMsg">错误消息</param>
        [DllImport("hc-print-dll/NorvitoPrint.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool PrintDocumentEx2(
            ref PRINT_SETTING printSetting,					// 打印参数
            PRINT_DOC_HTML[] printDocs,						// Web打印数据源列表
            [MarshalAs(UnmanagedType.BStr)] out string strErrorMsg);

        /// <summary>
        /// 获取计算机唯一ID
        /// </summary>
        /// <param name="computerId">计算机ID</param>
        [DllImport("hc-print-dll/NorvitoPrint.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetComputerID(
            [MarshalAs(UnmanagedType.BStr)] out string computerId);
    }
}
