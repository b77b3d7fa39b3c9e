/*
 * Runs as a Windows service that measures traffic on one network adapter. OnStart reads the
 * retention days from the registry and retries every second until an adapter is found and its
 * starting counters are read. It then starts a sampling thread and a listener thread on a loopback
 * TCP port. The sampling thread refreshes the static LocalNet fields every second. Every 60
 * samples it writes the busiest sample to the Access database, and now and then it deletes expired
 * rows. The listener answers one short command per connection from those same fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.ServiceProcess;
using System.Text;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;

namespace NetService
{
    /// <summary>
    /// Static state shared between the sampling thread, which writes it, and the command handler
    /// and Access, which read it.
    /// </summary>
    public static class LocalNet
    {
        public static string up;
        public static string down;
        public static string total_up;
        public static string total_down;
        public static string total;
        /// <summary>
        /// Cumulative bytes received and sent as of the latest sample; the old values hold the
        /// previous sample, seeded in OnStart so the first delta covers only the time since start.
        /// </summary>
        public static long numdown=0;
        public static long numup=0;
        public static long oldnumdown=0;
        public static long oldnumup=0;
        /// <summary>
        /// Per-second rates in megabits, rounded to two decimals; these are stored as a row's up
        /// and down.
        /// </summary>
        public static double upL;
        public static double downL;
        public static bool isOpenForm1 = false;
        /// <summary>
        /// Retention period in days for stored rows, set in OnStart and on the setSaveTime command.
        /// </summary>
        public static int Days = 0;
        public static string dataFile = AppDomain.CurrentDomain.BaseDirectory + "\\data.mdb";
        
    }


    

    public class TorteVio : ServiceBase
    {
        private NetworkInterface adapter;
        private string regPath = "SOFTWARE\\TorteVio";
        /// <summary>
        /// Id of the preferred adapter, matched against NetworkInterface.Id in FindAdapter; an
        /// empty value means no preference.
        /// </summary>
        private string workId;
        private static int serverPort = 25321;       //端口号
        /// <summary>
        /// Text of the last received command, written in ReceiveMessage and read by ReplyToCommand;
        /// connections are served one at a time on the listener thread.
        /// </summary>
        private static string command;
        private static Socket serverSocket;
        //进行通数据的线程
        private static Thread sampleThread;
        private static Thread serverThread;
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public TorteVio()
        {
            InitializeComponent();
         }
        protected override void OnStart(string[] args)
        {
            try
            {
                // SaveDays comes from HKLM\SOFTWARE\TorteVio. A missing value, a non-numeric one
                // or one above Int16 range throws and falls back to 30; 0 is also replaced below.
                LocalNet.Days = Convert.ToInt16(ReadReg(regPath, "SaveDays"));
            }
            catch 
            {
                LocalNet.Days = 30;
            }
            if (LocalNet.Days == 0)
            {
                LocalNet.Days = 30;
            }
            bool isWaiting = true;
            while (isWaiting)
            {
                try
                {
                     workId = ReadReg(regPath, "workId").ToString();
                    // With no preferred adapter, the web download must succeed before the adapter
                    // search; if it throws, the catch below waits a second and the loop starts
                    // over.
                    if (workId == "")
                    {
                        WebClient MyWebClient = new WebClient(); 
                       MyWebClient.DownloadString("http://www.baidu.com");
                    }
                    adapter = FindAdapter();
                   if (adapter == null)
                   {
                       Thread.Sleep(1000);
                       workId = "";
                       continue;
                   }
                   // Baseline counters, so the first rate computed in sampleTraffic is the change
                   // since this moment rather than the whole counter value.
                   IPv4InterfaceStatistics statistics = adapter.GetIPv4Statistics();
                   //下载流量
                   LocalNet.oldnumdown = statistics.BytesReceived;
                   //上传流量
                   LocalNet.oldnumup = statistics.BytesSent;
                   isWaiting = false;
                }
                catch  {
                    Thread.Sleep(1000);
                    continue;
                }
             }
            sampleThread = new Thread(new ThreadStart(sampleTraffic));
            sampleThread.Start();
            //开端口通讯
            try
            {
                // If parsing, binding or listening fails, the error is swallowed: sampling keeps
                // running but no commands are answered, and serverThread stays null.
                IPAddress ip = IPAddress.Parse("127.0.0.1");
                serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                serverSocket.Bind(new IPEndPoint(ip, serverPort));  //绑定IP地址：端口  
                serverSocket.Listen(10);    //设定最多10个排队连接请求  
                serverThread = new Thread(ListenClientConnect);
                serverThread.Start();
            }
            catch
            {
            }

        }
        protected override void OnStop()
        {
                if (serverThread != null)
                {
                    serverThread.Abort();
                }
                if (serverSocket != null)
                {
                    serverSocket.Close();
                }
                // sampleThread needs no null check, because OnStart only returns after creating it.
                sampleThread.Abort();
        }

        private void sampleTraffic()
        {
            //向access数据库中插入数据的临时存储变量 避免写入速度影响读取
            List<network> list = new List<network>();
            //记录循环的次数 用于删除超出天数的数据
            int deleteNum = 0;
            while (true)
            {
                  try
                  {
                      // Sleeping first puts each pass roughly one second apart; the rates assume
                      // that spacing, though the real gap is slightly longer.
                      Thread.Sleep(1000);
                      DateTime dateTime = DateTime.Now;
                      IPv4InterfaceStatistics statistics = adapter.GetIPv4Statistics();
                      //下载流量
                      LocalNet.numdown = statistics.BytesReceived;
                      //上传流量
                      LocalNet.numup = statistics.BytesSent;
                      LocalNet.total_down = toSize(LocalNet.numdown);
                      LocalNet.total_up = toSize(LocalNet.numup);
                      LocalNet.total = toSize(LocalNet.numdown + LocalNet.numup);
                      //当前下载- 上一秒传
                      double numdown = (LocalNet.numdown - LocalNet.oldnumdown) * 8;
                      //当前上传- 上一秒传
                      double numup = (LocalNet.numup - LocalNet.oldnumup) * 8;
                      //当前上传
                      LocalNet.oldnumup = LocalNet.numup;
                      //当前下载
                      LocalNet.oldnumdown = LocalNet.numdown;
                      // Bytes per second times 8 gives bits, and dividing by 1000 twice gives
                      // megabits. Example: 250,000 bytes in one second gives 2,000,000 bits, so
                      // downL is 2.00 and toBps shows "2.0 Mbps".
                      LocalNet.downL = Math.Round(numdown/1000/ 1000, 2);
                      LocalNet.upL = Math.Round(numup/1000/1000, 2);
                      LocalNet.down = toBps(numdown);
                      LocalNet.up = toBps(numup);
                      network row = new network();
                      row.down = LocalNet.downL;
                      row.up = LocalNet.upL;
                      // Cumulative counters are stored so that getFind can subtract the first
                      // value in an hour from the last.
                      row.total_down = LocalNet.numdown;
                      row.total_up = LocalNet.numup;
                      row.addtime = dateTime;
                      list.Add(row);
                                  // Every 60 samples (about a minute) the buffer is reduced to one
                                  // row and written; if this block throws, the list is not
                                  // replaced, so its remaining entries take part in the next
                                  // flush.
                                  if (list.Count >= 60)
                                  {
                                      Access sdb = new Access();
                                      //去除高点以外的数据
                                      for (int i = list.Count - 1; i >= 0; i--)
                                      {
                                          double rate = 0;
                                          foreach (network item in list)
                                          {
                                              rate = list[i].up + list[i].down;
                                              double otherRate = item.up + item.down;
                                              //当前流量小于其它任一项时删除当前项
                                              if (rate < otherRate)
                                              {
                                                  list.RemoveAt(i); //删除list[i]里索引为i的资料
                                                  break;
                                              }
                                          }
                                      }
                                      //插入第一个值
                                      sdb.insertData(list[0]);
                                      //插入完后清空,以便下次存储
                                      list = new List<network>();
                                      deleteNum++;
                                      // Counts flushes; the purge runs on the 121st flush, roughly
                                      // every two hours of sampling, and then the count restarts.
                                      if (deleteNum > 120)
                                      {
                                          //删除超出保存天数的数据
                                          sdb.deleteData("addtime<#" + dateTime.AddDays(LocalNet.Days*-1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "#");
                                          sdb.Close();
                                          deleteNum = 0;
                                      }
                                      else
                                      {
                                          sdb.Close();
                                      }
                                  }
                  }
                  catch(Exception ex)
                  {
                      // Every failure in a pass is logged, and the loop carries on with the next
                      // second.
                      ErrorLogs(ex.ToString());
                  }
                }
        }
        /// <summary> 
        /// 记录日志
        /// </summary>
        /// <param name="str"></param>
        public void ErrorLogs(string str)
        {
            string SaveFolder = AppDomain.CurrentDomain.BaseDirectory + "\\logs";
            if (!Directory.Exists(SaveFolder))
            {
                Directory.CreateDirectory(SaveFolder);
            }
            DateTime dt = System.DateTime.Now;
            System.Text.Encoding code = System.Text.Encoding.Default;
            Byte[] byData = code.GetBytes("[" + dt.ToString() + "] " + str + "\r\n");
            FileStream objFilestream = File.OpenWrite(SaveFolder + "\\Error.log");
            objFilestream.Position = objFilestream.Length;
            objFilestream.Write(byData, 0, byData.Length);
            objFilestream.Close();
        }

        /// <summary>
        /// Compacts an Access file through the JRO JetEngine COM object into a temporary .bak file
        /// in the same folder, named from the current time's parts, then copies it over the
        /// original and deletes it. Throws when the source file is missing.
        /// </summary>
        public void Compact(string mdbPath)
        {
            if (!File.Exists(mdbPath)) { throw new Exception("目标数据库不存在,无法压缩"); }
            string tempMdbname;
            string t1;
            t1 = DateTime.Now.Year.ToString();
            t1 += System.DateTime.Now.Month.ToString();
            t1 += System.DateTime.Now.Day.ToString();
            t1 += System.DateTime.Now.Hour.ToString();
            t1 += System.DateTime.Now.Minute.ToString();
            t1 += System.DateTime.Now.Second.ToString() + ".bak";

            tempMdbname = mdbPath.Substring(0, mdbPath.LastIndexOf("\\") + 1) + t1;
            string tempdatabase;
            string maindatabase;
            tempdatabase = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + tempMdbname;
            maindatabase = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdbPath + ";Jet OLEDB:Database Password=YOUR_DB_PASSWORD";
            JRO.JetEngine jo = (JRO.JetEngine)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DE88C160-FF2C-11D1-BB6F-00C04FAE22DA")));
            jo.CompactDatabase(maindatabase, tempdatabase);
            File.Copy(tempMdbname, mdbPath, true);
            File.Delete(tempMdbname);
        }

        /// <summary>
        /// Takes bits, divides by 1000 per step but compares against 1024. Examples: 1,500,000 bits
        /// becomes 1500, then 1.5, giving "1.5 Mbps"; 1,000,000 bits becomes 1000, which is under
        /// 1024, giving "1000.0 Kbps".
        /// </summary>
        private string toBps(double srcBits)
        {
            string[] units = { " Kbps", " Mbps", " Gbps" };
            srcBits = srcBits / 1000;
            for (int i = 0; i < units.Length; i++)
            {
                if (srcBits < 1024)
                {
                    return srcBits.ToString("0.0") + units[i];
                }
                srcBits = srcBits / 1000;
            }
            return srcBits.ToString("0.0") + units[units.Length - 1];
        }
        /// <summary>
        /// Uses binary units with two decimals. Example: 1536 bytes becomes 1.5, giving "1.50 KB";
        /// values under 1024 stay in bytes.
        /// </summary>
        private string toSize(double srcBytes)
        {
            string[] units = { " B", " KB", " MB", " GB" };
            for (int i = 0; i < units.Length; i++)
            {
                if (srcBytes < 1024)
                {
                    return srcBytes.ToString("0.00") + units[i];
                }
                srcBytes = srcBytes / 1024;
            }
            return srcBytes.ToString("0.00") + units[units.Length - 1];
        }

        /// <summary>  
        /// 不停检查是否有Client试图连接  
        /// </summary>  
        private void ListenClientConnect()
        {
            // Clients are served one after another on this thread: the next Accept happens only
            // after the current reply finishes.
            while (true)
            {
                Socket clientSocket = serverSocket.Accept();
                ReceiveMessage(clientSocket);
                clientSocket = null;
            }
        }

        /// <summary>  
        /// 接收消息  
        /// </summary>  
        /// <param name="clientSocket"></param>  
        private void ReceiveMessage(Socket clientSocket)
        {
            // A single Receive of at most 24 bytes: a command must arrive in the first read, and
            // longer text is cut and so matches no case.
            byte[] result = new byte[24];
            try
            {
                int receiveNumber = clientSocket.Receive(result);
                command = Encoding.UTF8.GetString(result, 0, receiveNumber);
                //根据值处理相应的事件 
                ReplyToCommand(clientSocket);
            }
            catch
            {
                // On any failure the socket is shut down and closed here; on success
                // ReplyToCommand closes it.
                try { clientSocket.Shutdown(SocketShutdown.Both); } catch { }
                clientSocket.Close();
            }
        }
        private void ReplyToCommand(Socket clientSocket)
        {
            switch (command)
            {
                // Replies with the cumulative received and sent bytes, received first, e.g.
                // "123456|7890".
                case "getNetWork":
                    //发送流量信息
                    clientSocket.Send(Encoding.UTF8.GetBytes(LocalNet.numdown + "|" + LocalNet.numup));
                    break;
                case "setSaveTime":
                    try{
                      // Rereads SaveDays; unlike OnStart, a stored 0 is kept rather than replaced
                      // by 30.
                      LocalNet.Days = Convert.ToInt16(ReadReg(regPath, "SaveDays"));
                    }
                    catch{
                       LocalNet.Days = 30;
                    }
                    clientSocket.Send(Encoding.UTF8.GetBytes("1"));
                    break;
                default:
                    clientSocket.Send(Encoding.UTF8.GetBytes("0"));
                    break;
            }
            clientSocket.Shutdown(SocketShutdown.Both);
            clientSocket.Close();
            clientSocket.Dispose();
        }
      
        /// <summary>
        /// 获取当前机器上使用的网卡
        /// 优先取指定的网卡，否则取第一个有流量的网卡
        /// </summary>
        /// <returns></returns>
        private NetworkInterface FindAdapter()
        {
            // Returns an Up adapter whose Id equals workId as soon as it is seen. Otherwise it
            // returns the first Up adapter that has received bytes. It returns null when there is
            // no such adapter or when any call throws, since one failing adapter ends the whole
            // search.
            try
            {
                NetworkInterface[] fNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                IPv4InterfaceStatistics statistics = null;
                NetworkInterface myNet = null;
                //寻找有效网卡
                //1获取指定的网卡ID
                //2当获取不到指定网卡时，获取流量超过0的网卡
                foreach (NetworkInterface adapter in fNetworkInterfaces)
                {
                    statistics = adapter.GetIPv4Statistics();
                    if (adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        if (adapter.Id == workId)
                        {
                            return adapter;
                        }
                            //第一个有下载流量的网卡
                        else if (myNet == null && statistics.BytesReceived > 0)
                        {
                            myNet = adapter;
                        }
                    }
                }
                return myNet;
            }
            catch
            {
                return null;
            }
        }

        
        /// <summary>
        /// 读取注册表项
        /// </summary>
        /// <param name="sKey"></param>
        /// <returns>返回值</returns>
        public object ReadReg(string regPath, string sKey)
        {
            try
            {
                // A missing key makes OpenSubKey return null and the next line throw, so both a
                // missing key and a missing value yield "".
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(regPath);
                return rKey.GetValue(sKey, "");
            }
            catch
            {
                return "";
            }
            
        }
         #region 组件设计器生成的代码
        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // TorteVio
            // 
            this.ServiceName = "TorteVio";

        }

        #endregion
    }
}
