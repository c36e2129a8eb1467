/*
 * Stores the program's folder and an optional start-up number for other code to read through
 * static properties; the number comes from the first command-line argument.
 */
using System;
using System.Windows;

namespace JalteRio
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        //プログラムのフォルダ（末尾は \）
        public static string DataFilePath { get; } = AppDomain.CurrentDomain.BaseDirectory;

        //起動パターン：第1引数の数値、無いか数値でなければ 1
        public static int StandUpPattern { get; private set; } = 1;

        protected override void OnStartup(StartupEventArgs e)
        {
            int pattern;
            // An argument "3" sets the pattern to 3, while "abc" or no argument keeps 1; any
            // arguments after the first are ignored.
            if (e.Args.Length > 0 && int.TryParse(e.Args[0], out pattern))
                StandUpPattern = pattern;
            base.OnStartup(e);
        }
    }
}
