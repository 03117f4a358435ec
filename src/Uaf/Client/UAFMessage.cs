/*
 * Wraps a UAF protocol message whose text is a JSON array of entries that each carry a header, and
 * inspects only those headers. The well-formed check requires distinct versions and one shared
 * operation, and caches the operation string that GetOperation maps to an Operation value. Version
 * negotiation intersects the entries' versions with the client's supported set and picks the entry
 * to use. Response codes are checked against the UafStatusCode values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.Uaf.Client
{
    public class UAFMessage
    {
        private static readonly log4net.ILog m_Log =log4net.LogManager.GetLogger(typeof(UAFMessage));
        [JsonProperty(Required = Required.Always)]
        public string uafProtocolMessage { get; set; }

        public Object additionalData { get; set; }

        /// <summary>
        /// Holds the op text cached by IsWellFormed; GetOperation reruns that check only while this
        /// is blank.
        /// </summary>
        private string m_Operation;

        class UafMessageHelper //Helper class for reading only Operation attribute
        {
            public OperationHeader header { get; set; }
        }


        internal bool IsWellFormed()
        {
            try
            {
                List<UafMessageHelper> dictList = JsonConvert.DeserializeObject<List<UafMessageHelper>>(uafProtocolMessage);
                // A null or empty array skips every test and is reported well-formed.
                if(dictList != null && dictList.Count > 0)
                {
                    var upvList = new List<Version>();
                    var operationList = new List<string>();

                    foreach (var dict in dictList)
                    {
                        upvList.Add(dict.header?.upv);
                        operationList.Add(dict.header?.op);
                    }

                    // Two entries with versions that VersionComparer treats as equal make the
                    // distinct count smaller than the entry count, which rejects the message.
                    if (upvList.Distinct(new VersionComparer()).Count() != dictList.Count)
                    {
						m_Log.Debug("Message Array contains two dictionaries of the same version");
                        return false;
                    }

                    // Every entry must name the same op. If all headers are missing the result is
                    // one null op, which then fails the name test below.
                    if (operationList.Distinct().Count() != 1)
                    {
						m_Log.Debug("Message Array contains multiple operations");
                        return false;
                    }

                    m_Operation = operationList[0];

					// For some reason, you cannot do a switch statement on this!
                    if (m_Operation != Operation.Reg.ToString()
                        && m_Operation != Operation.Auth.ToString()
                        && m_Operation != Operation.Dereg.ToString()
                        && m_Operation != Operation.Cancel.ToString())
                    {
                        return false;
                    }

                    // This is a plain text search: an Auth message containing "username" anywhere
                    // is rejected. The cached op is cleared so the next GetOperation runs the
                    // check again.
                    if (m_Operation == Operation.Auth.ToString() && uafProtocolMessage.Contains("username"))
                    {
                        m_Log.Debug("This is a Registration request disguised as Authentication operation.");
                        m_Operation = null;
                        return false;
                    }

                }
            }
            catch (Exception ex)
            {
				m_Log.Debug("Exception in UafMessage processing", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first call runs the well-formed check, which caches the operation; an Auth message
        /// it rejects caches none. Later calls only compare the cached string.
        /// </summary>
        internal Operation GetOperation()
        {
            if (String.IsNullOrWhiteSpace(m_Operation))
            {
                if (!IsWellFormed()) return Operation.Invalid;
            }

			// for some reason, you cannot switch on type.tostring
            if (m_Operation == Operation.Reg.ToString()) return Operation.Reg;
            if (m_Operation == Operation.Auth.ToString()) return Operation.Auth;
            if (m_Operation == Operation.Dereg.ToString()) return Operation.Dereg;
            if (m_Operation == Operation.Cancel.ToString()) return Operation.Cancel;
            return Operation.Invalid;
        }

        internal ErrorCode VersionNegotiatedMessage(out int messageIndex)
        {
            messageIndex = 0;

            try
            {
                // Without a client, clientUpv is null and Intersect throws, which the catch turns
                // into PROTOCOL_ERROR.
                var clientUpv = FidoManager.Client.ClientOrchestrator.GetUafClient()?.FC_Version_Set;
                List<UafMessageHelper> dictList = JsonConvert.DeserializeObject<List<UafMessageHelper>>(uafProtocolMessage);
                if (dictList != null && dictList.Count > 0)
                {
                    var serverUpv = new List<FidoManager.Client.VersionPair>();
                    foreach (var dict in dictList)
                    {
                        serverUpv.Add(new FidoManager.Client.VersionPair { Upv = dict.header.upv });
                    }

                    // Keeps the client version pairs that VersionPairComparer matches among the
                    // entries' versions; if none match, the result is UNSUPPORTED_VERSION.
                    var intersectResult = clientUpv.Intersect(serverUpv, new FidoManager.Client.VersionPairComparer()).ToList();
                    if (intersectResult?.Count == 0) return ErrorCode.UNSUPPORTED_VERSION;

                    // The highest common version selects the entry: with entries 1.0 then 1.1 and
                    // 1.1 the highest common version, messageIndex becomes 1.
                    Version useVersion = intersectResult?.Max().Upv;
                    messageIndex = dictList.IndexOf(dictList.FirstOrDefault(x => x.header.upv.Compare(useVersion)));

                    return ErrorCode.NO_ERROR;
                }
            }
            catch (Exception ex)
            {
                m_Log.Debug("Exception in UafMessage processing", ex);
            }

            // Reached for a null or empty array, a missing header or any other exception;
            // messageIndex stays 0.
            return ErrorCode.PROTOCOL_ERROR;
        }

        /// <summary>
        /// Scans every UafStatusCode value cast to UInt16 and returns true on the first one equal
        /// to the code.
        /// </summary>
        internal bool IsValidNotifyResponseCode(UInt16 responseCode)
        {
            var isValid = false;
            foreach (UafStatusCode code in Enum.GetValues(typeof(UafStatusCode)))
            {
                if ((UInt16)code == responseCode)
                {
                    isValid = true;
                    break;
                }
            }
            return isValid;
        }
    }
}
