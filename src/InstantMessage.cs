using BRITEZA.DBY.Controls;
using BRITEZA.DBY.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace BRITEZA.DBY.AddIns
{
    /// <summary>
    /// 负责即时消息的业务
    /// </summary>
    public class InstantMessageList
    {
        #region public event
        /// <summary>
        /// 当系统可以显示提醒框的时候触发的事件
        /// </summary>
        public event EventHandler InstantMessageCanShow;
        /// <summary>
        /// 当消息下载完毕时触发的事件
        /// </summary>
        public event EventHandler MessagesDownloadCompleted;
        #endregion

        #region private field

        /// <summary>
        /// 是否可以显示
        /// </summary>  
        private bool canShow = false;
        /// <summary>
        /// 本地的消息列表
        /// </summary>
        private List<InstantMessage> instantMessages = new List<InstantMessage>();
        /// <summary>
        /// 是否已经读过消息
        /// </summary>
        private bool readed = false;
        /// <summary>
        /// 上次更新时间
        /// </summary>
        private long updateTime = 0;
        /// <summary>
        /// 即时消息xml缓存
        /// </summary>
        private string xml = string.Empty;

        #endregion

        #region public method
        /// <summary>
        /// 检验并下载最新的消息定义文件
        /// </summary>
        public void Check(Action<string> final)
        {
            //看看消息定义是否有更新，如果有，那么下载新的定义文件
            string dirPath = Path.Combine(Application.StartupPath, "Temp");
            // The download target lives in a Temp folder beside the executable and is created on
            // demand.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            string fileName = Path.Combine(dirPath, "InstantMessage.xml");

            if (!File.Exists(fileName))
            {
                using (WebClient client = new WebClient())
                {
                    try
                    {
                        client.DownloadFileAsync(new Uri(Url), fileName);
                        client.DownloadFileCompleted += (sender, e) =>
                        {
                            // The handler runs for both success and failure. final is called only
                            // on success, while MessagesDownloadCompleted is raised either way.
                            if (e.Error != null)
                            {
                                //下载失败（如404）时删除留下的空文件，下次再下载
                                File.Delete(fileName);
                            }
                            else if (final != null)
                            {
                                final(fileName);
                            }

                            if (MessagesDownloadCompleted != null)
                            {
                                MessagesDownloadCompleted(this, new EventArgs());
                            }

                        };
                        //等文件下载完再返回，调用者随后要读这个文件
                        while (client.IsBusy)
                        {
                            Application.DoEvents();
                        }

                    }
                    catch (WebException e)
                    {
                        // A WebException whose message contains "404" is ignored, leaving no file.
                        // Any other WebException propagates to the caller.
                        if (e.Message.Contains("404"))
                        { 
                        }
                        else
                        {
                            throw e;
                        }
                    }
                 }
            }
            else
            {
                // An existing local file is used as is. Whether a newer version exists is decided
                // in LoadInstantMessages.
                if (final != null)
                {
                    final(fileName);
                }
            }
        }
        private long GetNewUpdateTime()
        {
            using (WebClient client = new WebClient())
            {
                long tempUpdateTime = 0;
                try
                {
                    Guid guid = Guid.NewGuid();
                    // The Guid passed as UserState ties the completion back to this request.
                    client.DownloadStringAsync(new Uri(Url), guid);
                    client.DownloadStringCompleted += (sender, e) =>
                    {
                        if (e.Error == null && e.UserState.Equals(guid))
                        {
                            xml = e.Result;
                        }
                    }; 
                }
                catch (WebException e)
                {
                    if (e.Message.Contains("404")) return 0;
                }

                if (xml != string.Empty)
                {
                    try
                    {
                        XmlDocument dom = new XmlDocument();
                        dom.XmlResolver = null;
                        dom.LoadXml(xml);
                        XmlNode node = dom.SelectSingleNode("NewDataSet/TimeUpdate");
                        if (node != null)
                        {
                            //删除修改时间里所有的数字分隔符（如"-",":"），然后转化为64位整数
                            long.TryParse(node.InnerText.Replace("-", "").Replace(" ", "").Replace(":", ""), out tempUpdateTime);
                        }
                    }
                    catch (XmlException)
                    {
                    }

                }

                return tempUpdateTime;
            }
        }
        /// <summary>
        /// 获得旧的文件的写入时间，这用于判断是否有新版本
        /// </summary>
        /// <returns></returns>
        private long GetOldUpdateTime()
        {
            long oldUpdateTime = 0;

            try
            {
                // Check downloads the file first when it is missing, so on a first run this reads
                // the TimeUpdate of the just-downloaded copy.
                Check(file =>
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(this.FileName);
                        XmlNode node = doc.SelectSingleNode("NewDataSet/TimeUpdate");
                        if (node != null)
                        {
                            //删除修改时间里所有的数字分隔符（如"-",":"），然后转化为64位整数
                            string nodeValue = node.InnerText.Replace("-", "").Replace(" ", "").Replace(":", "");
                            long.TryParse(nodeValue, out oldUpdateTime);
                        }
                    }
                    catch (XmlException)
                    {
                    }
                });
            }
            catch (XmlException)
            {
            }

            return oldUpdateTime;
        }

        /// <summary>
        /// 从XML文件中获取即时消息
        /// </summary>
        public void LoadFromXml()
        {
            try
            {
                XmlDocument dom = new XmlDocument();
                dom.XmlResolver = null;
                dom.Load(FileName);
                XmlElement xe = dom.DocumentElement;
                // Cleared first so a reload replaces the list rather than appending to it.
                instantMessages.Clear();
                InstantMessage message;
                if (xe.SelectNodes("Table") != null)
                {
                    foreach (XmlNode node in xe.SelectNodes("Table"))
                    {
                        message = new InstantMessage();
                        if (node.SelectSingleNode("F1_B082") != null)
                        {
                            message.Title = node.SelectSingleNode("F1_B082").InnerText;
                        }
                        if (node.SelectSingleNode("F2_B082") != null)
                        {
                            message.Content = node.SelectSingleNode("F2_B082").InnerText;
                        }
                        if (node.SelectSingleNode("Time") != null)
                        {
                            // Time must start with ten characters in the form yyyy-MM-dd, which
                            // become the integer yyyyMMdd. Shorter or non-numeric text throws an
                            // exception that the XmlException handler does not catch.
                            message.Date = Convert.ToInt32(node.SelectSingleNode("Time").InnerText.Substring(0, 10).Replace("-", ""));
                        }
                        if (node.SelectSingleNode("Time") != null)
                        {
                            message.DateAndTime = node.SelectSingleNode("Time").InnerText;
                        }
                        instantMessages.Add(message);
                    }
                }
                XmlNode readedNode = dom.SelectSingleNode("NewDataSet/Readed");
                if (readedNode != null)
                {
                    // Only the exact text "true" counts as read. Any other value, with at least
                    // one message, sets CanShow and raises InstantMessageCanShow. Without a Readed
                    // node, neither flag nor the event changes.
                    if (readedNode.InnerText == "true")
                    {
                        readed = true;
                    }
                    else
                    {
                        readed = false;
                        if (instantMessages.Count != 0)
                        {
                            canShow = true;
                            if (InstantMessageCanShow != null)
                            {
                                InstantMessageCanShow(this, new EventArgs());
                            }
                        }
                    }
                }



                XmlNode timeNode = dom.SelectSingleNode("NewDataSet/TimeUpdate");
                if (timeNode != null)
                {
                    //删除修改时间里所有的数字分隔符（如"-",":"），然后转化为64位整数
                    string nodeValue = timeNode.InnerText.Replace("-", "").Replace(" ", "").Replace(":", "");
                    long.TryParse(nodeValue, out updateTime);
                }
            }
            catch (XmlException)
            {
            }
        }
        /// <summary>
        /// 加载本地文件里的即时消息和其他信息
        /// </summary>
        public void LoadInstantMessages()
        {
            if (FileName != null)
            {
                long oldUpdateTime = GetOldUpdateTime();

                using (WebClient client = new WebClient())
                {
                    Guid guid = Guid.NewGuid();
                    client.DownloadStringAsync(new Uri(Url), guid);
                    client.DownloadStringCompleted += (sender, e) =>
                    {
                        if (e.Error == null && e.UserState.Equals(guid))
                        {
                            xml = e.Result;
                            try
                            {
                                XmlDocument dom = new XmlDocument();
                                dom.XmlResolver = null;
                                dom.LoadXml(xml);
                                XmlNode node = dom.SelectSingleNode("NewDataSet/TimeUpdate");
                                if (node != null)
                                {
                                    //删除修改时间里所有的数字分隔符（如"-",":"），然后转化为64位整数
                                    long newUpdateTime;
                                    long.TryParse(node.InnerText.Replace("-", "").Replace(" ", "").Replace(":", ""), out newUpdateTime);
                                    // newUpdateTime为0的时候不对XML文件里的时刻信息做更新，防止错误
                                    if (oldUpdateTime != 0 && newUpdateTime != 0 && oldUpdateTime < newUpdateTime)
                                    {
                                        dom.Save(FileName);
                                    }
                                }
                            }
                            catch (XmlException)
                            {
                            }
                            // Runs after every successful download, whether or not the file was
                            // replaced, so the list always reflects the local file.
                            LoadFromXml();
                        }
                    };
                }
            }
        }
        /// <summary>
        /// 标志已为已读
        /// </summary>
        public void SetReaded()
        {
            try
            {
                XmlDocument dom = new XmlDocument();
                dom.XmlResolver = null;
                dom.Load(this.FileName);
                XmlNode node = dom.SelectSingleNode("NewDataSet/Readed");
                if (node != null)
                {
                    // Only the file is updated. The in-memory readed field keeps its value, so the
                    // next LoadFromXml sees the change.
                    node.InnerText = "true";

                }
                dom.Save(this.FileName);
            }
            catch (XmlException)
            {
            }
        }
        #endregion

        #region public property

        /// <summary>
        /// 是否可以显示提醒框
        /// </summary>
        public bool CanShow
        {
            get { return canShow; }
            set { canShow = value; }
        }
        /// <summary>
        /// 本地文件的完全限定路径
        /// </summary>
        public string FileName
        {
            get
            {
                string dirPath = Path.Combine(Application.StartupPath, "Temp");
                // Creates the Temp folder on every access, so the path is always writable by
                // callers.
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                return Path.Combine(dirPath, "InstantMessage.xml");
            }
        }
        /// <summary>
        /// 本地消息列表
        /// </summary>
        public List<InstantMessage> InstantMessages
        {
            get { return instantMessages; }
            set { instantMessages = value; }
        }
        /// <summary>
        /// 是否已经读过消息
        /// </summary>
        public bool Readed
        {
            get { return readed; }
            set { readed = value; }
        }
        /// <summary>
        /// 最后一次更新的时间
        /// </summary>
        public long UpdateTime
        {
            get { return updateTime; }
            set { updateTime = value; }
        }

        /// <summary>
        /// 即时消息的下载地址
        /// </summary>
        public string Url
        {
            get
            {
                return ProductInfo.GetOEM().InstantMessageUrl;
            }
        }
        #endregion

    }

    /// <summary>
    /// 即时消息业务的主线程
    /// </summary>
    public class InstantMessageThread
    {
        /// <summary>
        /// 加载本地文件的即时消息
        /// </summary>
        public void LoadInstantMessage()
        {
            InstantMessageList instantMessageList = new InstantMessageList();
            instantMessageList.InstantMessageCanShow += (sender, e) =>
            {
                if (instantMessageList.CanShow)
                {
                    // The alert shows itself from its constructor when the list has messages. No
                    // reference to it is kept here.
                    FrmInstantMessageAlarm frm = new FrmInstantMessageAlarm(instantMessageList);
                }
            };
            // Messages load asynchronously. The event above fires from LoadFromXml after the
            // download completes.
            instantMessageList.LoadInstantMessages();
        }
    }

    /// <summary>
    /// 一条即时消息
    /// </summary>
    public class InstantMessage
    {
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 内容（HTML）
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 发布日期，形如yyyyMMdd
        /// </summary>
        public int Date { get; set; }
        /// <summary>
        /// 发布时间
        /// </summary>
        public string DateAndTime { get; set; }
    }


}
