/*
 * Reports whether any process with the given name is running: true when GetProcessesByName finds
 * at least one match, and false when it finds none or throws any exception.
 */
using System;
using System.Diagnostics;

namespace qualetro_scr
{
    // プロセスの存在を知る
    public class ProcessCheck
    {
        public static Boolean CheckProcess(String ProcessName) {
            try
            {
                Process[] p = Process.GetProcessesByName(ProcessName);
                if (p.Length > 0) //0より大きいかをチェック
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
