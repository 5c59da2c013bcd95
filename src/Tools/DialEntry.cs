/*
 * Wraps the base entry type in a sealed class that outside code cannot construct directly;
 * instances come only from the internal factories, either filled from a DataMap or left empty.
 */
using System;
using System.Runtime.Serialization;
using JalreZa.Data;


namespace JalreZa.Tools
{
    /// <summary>
    ///  Dialing Code and Description
    /// </summary>
  [Serializable]
  public sealed class DialEntry : DialEntryBase<DialEntry>
  {
        #region Factory Methods

        internal static DialEntry Get(DataMap map)
        {
            return new DialEntry(map);
        }

        internal static DialEntry Get()
        {
            return new DialEntry();
        }

        #endregion

        #region Constructors

        private DialEntry(DataMap map) : base(map)
        {
        }

        private DialEntry()
        {

        }

        #endregion

        #region Serialization

        /// <summary>
        /// Passes the serialized data straight to the base constructor, since this class has no
        /// fields of its own to restore.
        /// </summary>
        private DialEntry(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion

    }
}
