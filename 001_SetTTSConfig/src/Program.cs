namespace SetTTSConfig
{
	using MireRia.API_Speech;
	using System;
	using System.Threading;
	using System.Windows.Forms;
	using WindowForms;
	using static MireRia.API_Speech.Function_API;

	/// <summary>
	/// Provides the entry point for the TTS settings application.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Starts the TTS settings application.
		/// </summary>
		/// <param name="args">Command line arguments.</param>
		[STAThread]
		private static void Main(string[] args)
		{
			// Exactly one argument is required: the engine name passed to GetSpeech.
			if (args.Length != 1)
			{
				ErrorForm.ErrorMessageBox("本程序不可以直接运行！");
				return;
			}

			// Handlers are installed before the engine is created, so errors from there on reach
			// ErrorForm.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			Application.ThreadException += new ThreadExceptionEventHandler(ErrorForm.UIFunction);
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ErrorForm.UnFunction);

			// Tts must be set before MainForm exists, because Load reads it.
			if ((MainForm.Tts = GetSpeech(args[0]) as ITTS) == null)
			{
				ErrorForm.ErrorMessageBox("无法设置此语音引擎！");
				return;
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
