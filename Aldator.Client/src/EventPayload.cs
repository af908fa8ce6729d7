using System;
using System.Text;

namespace Aldator.Client
{
    /// <summary>
    /// Encapsulates a cache event message payload consisting of <see cref="EventInfo"/> and <see cref="Bytes"/>.
    /// </summary>
    public class EventPayload
    {
        /// <summary>
        /// Additional information related to the event that was encoded using the
        /// <see cref="ClientMessenger.HandleGetInvokeParam"/> method.
        /// </summary>
        /// <value>
        /// A <see cref="string"/> containing <see cref="EventInfo"/> or <c>null</c>
        /// if no such information is available.
        /// </value>
        public string EventInfo
        {
            get
            {
                if (!_paramDecoded)
                {
                    DecodeParams();
                }
                return _eventInfo;
            }
        }

        /// <summary>
        /// A client-specific, unencoded payload associated with a cache event.
        /// </summary>
        /// <value>
        /// A byte array containing the payload received from the client that asserted the event.
        /// </value>
        public Byte[] Bytes
        {
            get
            {
                if (!_paramDecoded)
                {
                    DecodeParams();
                }
                return _bytes;
            }
        }

        internal EventPayload(Byte[] invokeParam)
        {
            if (invokeParam.Length < sizeof(Int32))
            {
                throw new ArgumentException("Posted event payload cannot be less that 4 bytes long.");
            }
            _invokeParam = invokeParam;
            _paramDecoded = false;
        }

        private void DecodeParams()
        {
            Int32 infoLen = BitConverter.ToInt32(_invokeParam, 0);
            if (infoLen > 0)
            {
                UTF8Encoding encoding = new UTF8Encoding(false, true);
                _eventInfo = encoding.GetString(_invokeParam, sizeof(int), infoLen);
            }
            else if (infoLen == -1)
            {
                _eventInfo = null;
            }
            else if (infoLen == 0)
            {
                _eventInfo = String.Empty;
            }
            else
            {
                throw new ArgumentException(String.Format("Invalid EventInfo length: {0}", infoLen));
            }

            // Copy the remaining bytes into the buffer that users will process.
            _bytes = new byte[_invokeParam.Length - sizeof(int) - Math.Max(infoLen, 0)];
            Buffer.BlockCopy(_invokeParam, sizeof(int) + Math.Max(infoLen, 0), _bytes, 0, _bytes.Length);
            _invokeParam = null;
            _paramDecoded = true;
        }

        private Byte[] _invokeParam;
        private bool _paramDecoded;
        private string _eventInfo;
        private Byte[] _bytes;
    }
}
