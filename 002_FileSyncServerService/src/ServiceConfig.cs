/*
 * Holds the server settings read from config.xml, which sits beside the running assembly. The
 * first access to Instance deserializes the file with XmlSerializer, which maps each public
 * property to an element of the same name. The result is cached for the life of the process, so
 * later edits to the file are not seen.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Xml.Serialization;

namespace FileSyncServer.Service
{
    /// <summary>
    /// 服务配置
    /// </summary>
    [Serializable]
    public class ServiceConfig
    {
        /// <summary>
        /// 静态服务配置实例
        /// </summary>
        private static ServiceConfig _Instance = null;

        /// <summary>
        /// 获取配置实例单例
        /// </summary>
        public static ServiceConfig Instance
        {
            get
            {
                if (_Instance == null)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ServiceConfig));
                    XmlTextReader reader = new XmlTextReader(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.xml"));
                    // A null resolver stops the reader from fetching external entities or DTDs
                    // that the file refers to.
                    reader.XmlResolver = null;
                    // If the file is missing or invalid, this throws out of the getter and
                    // _Instance stays null, so the next access tries again.
                    _Instance = (ServiceConfig)serializer.Deserialize(reader);
                    reader.Close();
                }

                return _Instance;
            }
        }

        /// <summary>
        /// 获取或设置服务端口
        /// </summary>
        public ushort ServerPort { get; set; }

        /// <summary>
        /// 获取或者设置服务IP
        /// </summary>
        public string ServerIP { get; set; }

        /// <summary>
        /// 获取或设置接收超时间隙
        /// </summary>
        public int ReceiveTimeout { get; set; }

        /// <summary>
        /// 获取或设置发送超时间隙
        /// </summary>
        public int SendTimeout { get; set; }

        /// <summary>
        /// 获取或设置配置路径
        /// </summary>
        public string ServicePath { get; set; }

        /// <summary>
        /// 获取或设置授权密码
        /// </summary>
        public string AuthorizedPassword { get; set; }
    }
}
