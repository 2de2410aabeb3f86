using System;
using System.Threading;
using System.Windows.Forms;

namespace WindowForms
{
    /// <summary>
    /// 错误提示框与两个全局异常处理程序。
    /// </summary>
    public static class ErrorForm
    {
        /// <summary>
        /// 显示错误提示框。
        /// </summary>
        public static void ErrorMessageBox(string message)
        {
            MessageBox.Show(message, "错误 (Error)", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// 界面线程未处理的异常。
        /// </summary>
        public static void UIFunction(object sender, ThreadExceptionEventArgs e)
        {
            // Only the message is shown, without the exception type or stack trace.
            ErrorMessageBox(e.Exception.Message);
        }

        /// <summary>
        /// 其他线程未处理的异常。
        /// </summary>
        public static void UnFunction(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so its string form is shown instead.
            ErrorMessageBox((e.ExceptionObject as Exception)?.Message ?? Convert.ToString(e.ExceptionObject));
        }
    }
}
