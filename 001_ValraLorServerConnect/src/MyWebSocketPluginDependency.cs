/*
 * Attaches an ArchiveUserLocal to a TCP session and reads it back through one dependency property,
 * so handlers can share the user bound to a connection.
 */
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect
{
    public static class MyWebSocketPluginDependency
    {
        /// <summary>
        /// 设置属性：User
        /// </summary>
        public static readonly DependencyProperty<ArchiveUserLocal> UserProperty =
            new DependencyProperty<ArchiveUserLocal>("UserProperty", null);
        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="user"></param>
        public static void SetUser(this ITcpSession client, ArchiveUserLocal user)
        {
            client.SetValue(UserProperty, user);
        }
        /// <summary>
        /// 获取属性
        /// </summary>
        /// <returns></returns>
        public static ArchiveUserLocal GetUser(this ITcpSession client)
        {
            // Before SetUser is called, this returns the property's declared default, null.
            return client.GetValue(UserProperty);
        }
    }
}
