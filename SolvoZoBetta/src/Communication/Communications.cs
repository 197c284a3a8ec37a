using System;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// Base interface that all connection settings should implement.
    /// </summary>
    public interface IConnectionSettings
    {
        /// <summary>
        /// Returns a connection setting of this type.
        /// </summary>
        /// <param name="conn">The connection that has requested the new settings class.</param>
        /// <returns>IConnectionSettings instance.</returns>
        IConnectionSettings Create(Connection conn, Core core);

        /// <summary>
        /// The connection type this class represents. e.g. TCP Client
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Returns the type of connection this is e.g. tcp, serial, gps
        /// </summary>
        ConnectionInfo ConnectionInformation { get; set; }

        /// <summary>
        /// Denotes if the advanced properties should be shown.
        /// </summary>
        bool ShowAdvanced { get; set; }
    }

    /// <summary>
    /// Enum used to define the connection mode e.g. wired or wireless.
    /// </summary>
    public enum ConnectionMethod
    {
        /// <summary>
        /// Wired is the first member, so it is the default value of a ConnectionMethod field.
        /// </summary>
        Wired,
        Wireless
    }
}
