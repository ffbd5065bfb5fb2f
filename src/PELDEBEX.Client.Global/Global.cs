using System;
namespace PELDEBEX.Client.Global
{
    /// <summary>
    /// The state of the client.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// The user logged in to the client.
        /// </summary>
        public static int LoginUserId { get; set; }
    }
}
