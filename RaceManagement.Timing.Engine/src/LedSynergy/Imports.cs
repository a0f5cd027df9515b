using System;
using System.Runtime.InteropServices;

namespace RaceManagement.Timing.Engine.LedSynergy
{
    /// <summary>
    /// P/Invoke entry points into the CP5200.dll LED controller library over RS-232; all use
    /// StdCall and return 0 on success.
    /// </summary>
    public static class Imports
    {
        /// <summary>
        /// Opens the port; its result is the card handle passed as nCardId to the other calls.
        /// </summary>
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_InitEx([MarshalAs(UnmanagedType.LPStr), In] string portName, int nBaudrate, UInt32 dwTimeout);

        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_TestController(int nCardId);

        /// <summary>
        /// Binds to the same native entry as TestController under a second name.
        /// </summary>
        [DllImport("CP5200.dll", EntryPoint = "CP5200_RS232_TestController", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_TestCommunication(int nCardId);

        /// <summary>
        /// pWndRects is passed by reference to the first of an int array of window rectangles, one
        /// set per window up to nWndCnt.
        /// </summary>
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SplitScreen(int nCardId, int nScrWidth, int nScrHeight, int nWndCnt, ref int pWndRects);

        //读取用户指定变量区数据
        //此函数只能在”CP5200_RS232_Init”函数之后调用。
        //参数：
        //int nCardID，卡号，通过调用"CP5200_RS232_Init"函数设置；
        //int bSave,读写类型, 0－读取自定义变量数据，1－保存自定义变量数据；
        //int nVarNum,变量起始编号值范围(1～10000)；
        //int bAstride,数据类型，0－按字节应用数组，1－按字类型应用数组；
        //int nVarLen,读写个数，即读取到数据到数组，或发送数组中nVarlen长度的数据
        //int* byNoData,用来取数的数组，bAstride=0时取按字节左移位为判断条件的数组
        //                  bAstride=1时取按字左移位为判断条件数组
        //返回值说明：
        //	0：成功
        //	其它：失败
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SetUserVarData(int nCardId, int bSave, int nVarNum, int bAstride, IntPtr nVarLen, IntPtr byNoData);
        //发送动态文本
        //	函数功能：
        //		发送文本文件数据
        //	参数：
        //		nCardId，分屏后的窗口所属屏的显示卡号
        //		nWndNo，分屏后窗口的编号,使用前需要创建窗口
        //		ptext，要发送的文本字符串
        //		crColor，xBGR的格式，B代表蓝色的浓度，G代表绿色的浓度，R代表红色的浓度，x代表未使用
        //		nFontSize，字体的大小，枚举，详细请查看参数说明
        //		nSpeed，移动速度,0－40
        //		nEffect，移动效果 1～68，详细请查看参数说明
        //		nStayTime，停留时间0～3600
        //		nAlignment, 对齐方式
        //	返回值：
        //		0成功，非0失败
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SendText(int nCardId, int nWndNo, [MarshalAs(UnmanagedType.LPStr), In] string pText, uint crColor, FontSize nFontSize, int nSpeed, Effect nEffect, int nStayTime, Alignment nAlignment);

        /// <summary>
        /// Same parameters as SendText, passed to the separate native tag-text entry.
        /// </summary>
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SendTagText(int nCardId, int nWndNo, [MarshalAs(UnmanagedType.LPStr), In] string pText, uint crColor, FontSize nFontSize, int nSpeed, Effect nEffect, int nStayTime, Alignment nAlignment);
        //函数功能：发送图片数据文件
        //参数：
        //int nCardId，使用该函数前需执行CP5200_RS232_Init(..)函数连接显示屏
        //int nWndNo，使用该函数发送图片信息前，需要先创建窗口，并指定窗口编号nWndNo
        //int nPosX，窗口横坐标
        //int nPosY，窗口纵坐标
        //int nCx，窗口横向尺寸
        //int nCy，窗口纵向尺寸
        //char * pPictureFile，图片文件的名称（全路径）
        //int nSpeed，特技移动速度0－40为慢至快
        //int nEffect，特技移动效果1～76
        //int nStayTime，停留时间
        //int nPictRef，图片效果,PICT_CENTER、PICT_ZOOM、PICT_STRETCH、PICT_TILE
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SendPicture(int nCardId, int nWndNo, int nPosX, int nPosY, int nCx, int nCy, [MarshalAs(UnmanagedType.LPStr), In] string pPictureFile, int nSpeed, int nEffect, int nStayTime, int nPictRef);
        //函数功能：发送静态文本文件数据
        //参数：
        //int nCardId，使用该函数前需执行CP5200_RS232_Init(..)函数连接显示屏
        //int nWndNo，使用该函数发送文本信息前，需要先创建窗口，并指定窗口编号nWndNo
        //char * pText，文本内容，可以为中文字符串
        //COLORREF crColor，显示颜色，格式为BGR
        //int nFontSize，文本大小，为枚举量
        //int nAlignment,文本对齐方式(0:左对齐 1:居中 2:右对齐)
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SendStatic(int nCardId, int nWndNo, [MarshalAs(UnmanagedType.LPStr), In] string pText, uint crColor, FontSize nFontSize, Alignment nAlignment, int x, int y, int cx, int cy);
        //函数功能：发送电子日历时钟日期
        //参数：
        //int nCardId，使用该函数前需执行CP5200_RS232_Init(..)函数连接显示屏
        //int nWinNo，使用该函数发送时间信息前，需要先创建窗口，并指定窗口编号nWinNo
        //int nStayTime，语言时间播放的时间长度（停）0～65535,
        //int nCalendar，日期类型CALENDAR_GREGORIAN“阳历”
        //int nFormat，时间格式（年月日时分秒星期）
        //int nContent，内容0-阳历+星期，1-农历+星期，2-都显示
        //int nFont，字体大小
        //int nRed, nGreen, nBlue,RGB值
        //char * ptxt,相关字幕
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SendClock(int nCardId, int nWinNo, int nStayTime, CalendarType nCalendar, int nFormat, int nContent, FontSize nFont, int nRed, int nGreen, int nBlue, [MarshalAs(UnmanagedType.LPStr), In] string pTxt);
        //函数功能：退出分屏状态
        //参数：
        //int nCardId，卡号，通过调用CP5200_RS232_Init获取
        //	返回值说明：
        //	0：成功
        //	其它：失败
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_ExitSplitScreen(int nCardId);
        //函数功能：保存或清除分屏数据到控制器
        //参数：
        //int nCardID，卡号，通过调用"CP5200_RS232_Init"函数设置；
        //保存或清除 0x30清除分屏数据；0x31保存分屏数据；
        //返回值说明：
        //0：成功
        //其它：失败
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_SaveClearWndData(int nCardId, int nSavaOrClear);
        //函数功能：播放已经保存到控制卡的节目
        //此函数调用前需先调用“CP5200_RS232_Init”函数进行初始化和打开串口。
        //参数：
        //int nCardID，卡号，通过调用"CP5200_RS232_Init"函数设置；
        //USHORT* pSelected,存储选中节目代号数组,
        //int nSelCnt
        //int nOption,增减删改选项 (0:增/减 1:修改)
        [DllImport("CP5200.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CP5200_RS232_PlaySelectedPrg(int nCardId, ref ushort pSelected, int nSelCnt, int nOption);

    }
}
