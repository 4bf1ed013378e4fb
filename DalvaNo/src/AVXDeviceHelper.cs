/*
 * Defines plain data classes shaped for Newtonsoft.Json that hold JSON replies after
 * deserialization; none of them has logic beyond storing and returning values. Three outer
 * wrappers set the reply shapes: CHealtCheckMainResponse reaches a CStatusResponse through
 * HealthChecks.Response, CLookupMainResponse reaches patient sessions through
 * Response.patientData.sessionData, and CSearchPatientIDMainResponse reaches a CSearchResult
 * through Response.searchResult. The three inner responses inherit responseCode and responseDesc
 * from one abstract base. Every leaf value is a string or a list of strings, so any numeric or
 * flag meaning is left to the reader, and a key missing from the JSON leaves its property null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    /// <summary>
    /// Abstract, so it is never created on its own. CLookupResponse, CSearchPatientIDResponse and
    /// CStatusResponse derive from it, which puts responseCode and responseDesc at the same JSON
    /// level as each subclass's own members.
    /// </summary>
    public abstract class CAVXResponse
    {
        private string _responseCode;
        private string _responseDesc;

        /// <summary>
        /// Stored as text. If the JSON carries a number here, Newtonsoft converts it to its string
        /// form, so a value of 200 arrives as "200" and callers must compare it as a string.
        /// </summary>
        public string responseCode
        {
            get
            {
                return _responseCode;
            }
            set
            {
                _responseCode = value;
            }
        }

        /// <summary>
        /// Bound by property name, like responseCode. It stays null when the reply omits it, so
        /// reading its length or content needs a null check first.
        /// </summary>
        public string responseDesc
        {
            get
            {
                return _responseDesc;
            }
            set
            {
                _responseDesc = value;
            }
        }
    }

    /// <summary>
    /// Groups the metric blocks found under a session's clinicalMetrics key. Each block has its own
    /// class even where the members match, so a change to a shared key set has to be repeated in
    /// every class that needs it.
    /// </summary>
    public class CClinicalMetrics
    {
        /// <summary>
        /// These fields have no access modifier, so C# makes them private and the serializer
        /// ignores them. Only the public properties below are bound, and they match JSON keys such
        /// as tgtIPAP by property name.
        /// </summary>
        CTgtIPAP _tgtIPAP;
        CTgtEPAP _tgtEPAP;
        CLeak _leak;
        CRespRate _respRate;
        CIERatio _ieRatio;
        CMinuteVent _minuteVent;
        CTidalVol _tidalVol;
        CSPO2 _SPO2;
        CAlveolarVentilation _alveolarVentilation;
        private string _spontTriggBreaths;
        private string _spontCycledBreaths;

        public CTgtIPAP tgtIPAP
        {
            get
            {
                return _tgtIPAP;
            }
            set
            {
                _tgtIPAP = value;
            }
        }

        public CTgtEPAP tgtEPAP
        {
            get
            {
                return _tgtEPAP;
            }
            set
            {
                _tgtEPAP = value;
            }
        }

        public CLeak leak
        {
            get
            {
                return _leak;
            }
            set
            {
                _leak = value;
            }
        }

        public CRespRate respRate
        {
            get
            {
                return _respRate;
            }
            set
            {
                _respRate = value;
            }
        }

        public CIERatio ieRatio
        {
            get
            {
                return _ieRatio;
            }
            set
            {
                _ieRatio = value;
            }
        }

        public CMinuteVent minuteVent
        {
            get
            {
                return _minuteVent;
            }
            set
            {
                _minuteVent = value;
            }
        }

        public CTidalVol tidalVol
        {
            get
            {
                return _tidalVol;
            }
            set
            {
                _tidalVol = value;
            }
        }

        public CSPO2 SPO2
        {
            get
            {
                return _SPO2;
            }
            set
            {
                _SPO2 = value;
            }
        }

        public CAlveolarVentilation alveolarVentilation
        {
            get
            {
                return _alveolarVentilation;
            }
            set
            {
                _alveolarVentilation = value;
            }
        }

        /// <summary>
        /// Unlike the blocks above, the two breath values are single strings rather than nested
        /// objects. They bind directly by name.
        /// </summary>
        public string spontTriggBreaths
        {
            get
            {
                return _spontTriggBreaths;
            }
            set
            {
                _spontTriggBreaths = value;
            }
        }

        public string spontCycledBreaths
        {
            get
            {
                return _spontCycledBreaths;
            }
            set
            {
                _spontCycledBreaths = value;
            }
        }


    }

    /// <summary>
    /// Holds three summary values of one metric. The JSON keys "95" and "50" are not valid C#
    /// identifiers, so attributes bind them to ninetyfive and median, while max binds by its own
    /// name.
    /// </summary>
    public class CTgtIPAP
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        /// <summary>
        /// The attribute fixes the key, so renaming the property is harmless. Changing the string
        /// "95" breaks the binding and leaves the value null on read.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        /// <summary>
        /// With no attribute, the property name is the key. Renaming it changes which key is read
        /// and written.
        /// </summary>
        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }
    }

    /// <summary>
    /// Same three-member shape and key mapping as CTgtIPAP: "95" to ninetyfive, "50" to median, and
    /// max by name.
    /// </summary>
    public class CTgtEPAP
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }
    }

    /// <summary>
    /// Same shape as CTgtIPAP. The values are strings, so a numeric leak figure from the JSON
    /// becomes text and must be parsed before any arithmetic.
    /// </summary>
    public class CLeak
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }
    }

    /// <summary>
    /// Same three-member shape and key mapping as CTgtIPAP, bound under the respRate key of
    /// CClinicalMetrics.
    /// </summary>
    public class CRespRate
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }

    }

    /// <summary>
    /// Same shape as CTgtIPAP. Because each member is a string, whatever format the JSON uses for
    /// these values is kept as text.
    /// </summary>
    public class CIERatio
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }
    }

    /// <summary>
    /// Same three-member shape and "95"/"50" key mapping as CTgtIPAP, bound under the minuteVent
    /// key.
    /// </summary>
    public class CMinuteVent
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }
    }

    /// <summary>
    /// Same three-member shape and key mapping as CTgtIPAP, bound under the tidalVol key.
    /// </summary>
    public class CTidalVol
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }
    }

    /// <summary>
    /// Differs from the other metric blocks: it has min instead of max and adds two more values. It
    /// cannot be swapped for or merged with them without changing which keys are read.
    /// </summary>
    public class CSPO2
    {
        private string _min;
        private string _ninetyfive;
        private string _median;
        private string _minutesBelow88percent;
        private string _secondsBelowDynamicThreshold;

        /// <summary>
        /// Bound by name as "min". There is no max member here, so a max key in the JSON for this
        /// block is not captured.
        /// </summary>
        public string min
        {
            get
            {
                return _min;
            }
            set
            {
                _min = value;
            }
        }

        /// <summary>
        /// Bound to the JSON key "95" by the attribute, as in the other blocks.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }       

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        /// <summary>
        /// Bound by name, so the JSON has to spell this key the same way. On read, Newtonsoft falls
        /// back to case-insensitive matching, so only the casing may differ.
        /// </summary>
        public string minutesBelow88percent
        {
            get
            {
                return _minutesBelow88percent;
            }
            set
            {
                _minutesBelow88percent = value;
            }
        }

        /// <summary>
        /// Also bound by name and held as text, even though the name suggests a count of seconds.
        /// </summary>
        public string secondsBelowDynamicThreshold
        {
            get
            {
                return _secondsBelowDynamicThreshold;
            }
            set
            {
                _secondsBelowDynamicThreshold = value;
            }
        }
    }

    /// <summary>
    /// Same three-member shape and key mapping as CTgtIPAP, bound under the alveolarVentilation
    /// key.
    /// </summary>
    public class CAlveolarVentilation
    {
        private string _ninetyfive;
        private string _median;
        private string _max;

        [Newtonsoft.Json.JsonPropertyAttribute("95")]
        public string ninetyfive
        {
            get
            {
                return _ninetyfive;
            }
            set
            {
                _ninetyfive = value;
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("50")]
        public string median
        {
            get
            {
                return _median;
            }
            set
            {
                _median = value;
            }
        }

        public string max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }
    }

    /// <summary>
    /// Sits under a session's deviceID key and nests the device description one level deeper.
    /// Reading a serial number therefore takes session.deviceID.device.serialNo, and any of those
    /// steps may be null.
    /// </summary>
    public class CDeviceID
    {
        private string _mode;
        private CDevice _device;

        /// <summary>
        /// A single string beside the nested device object, bound by the name "mode".
        /// </summary>
        public string mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }

        public CDevice device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
            }
        }
    }

    /// <summary>
    /// Three identifying strings bound by name. deviceType and deviceTypeDesc are separate values,
    /// and nothing here checks that they agree.
    /// </summary>
    public class CDevice
    {
        private string _serialNo;
        private string _deviceType;
        private string _deviceTypeDesc;

        public string serialNo
        {
            get
            {
                return _serialNo;
            }
            set
            {
                _serialNo = value;
            }
        }

        public string deviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                _deviceType = value;
            }
        }

        public string deviceTypeDesc
        {
            get
            {
                return _deviceTypeDesc;
            }
            set
            {
                _deviceTypeDesc = value;
            }
        }
    }

    /// <summary>
    /// Nine string values read by name from a session's respEvents key. On read, the capitalized
    /// property names still match lower-case keys through Newtonsoft's case-insensitive fallback,
    /// but on write they are emitted in the casing shown.
    /// </summary>
    public class CEvent
    {
        private string _AHI;
        private string _HI;
        private string _AI;
        private string _OAI;
        private string _CAI;
        private string _UAI;
        private string _ODI;
        private string _CSR;
        private string _RERA;

        public string AHI
        {
            get
            {
                return _AHI;
            }
            set
            {
                _AHI = value;
            }
        }

        public string HI
        {
            get
            {
                return _HI;
            }
            set
            {
                _HI = value;
            }
        }

        public string AI
        {
            get
            {
                return _AI;
            }
            set
            {
                _AI = value;
            }
        }

        public string OAI
        {
            get
            {
                return _OAI;
            }
            set
            {
                _OAI = value;
            }
        }

        public string CAI
        {
            get
            {
                return _CAI;
            }
            set
            {
                _CAI = value;
            }
        }

        public string UAI
        {
            get
            {
                return _UAI;
            }
            set
            {
                _UAI = value;
            }
        }

        public string ODI
        {
            get
            {
                return _ODI;
            }
            set
            {
                _ODI = value;
            }
        }

        public string CSR
        {
            get
            {
                return _CSR;
            }
            set
            {
                _CSR = value;
            }
        }

        public string RERA
        {
            get
            {
                return _RERA;
            }
            set
            {
                _RERA = value;
            }
        }
    }

    /// <summary>
    /// Outer wrapper whose JSON key is HealthChecks. That key comes from the property name; the
    /// field name and the spelling of the class name play no part in binding.
    /// </summary>
    public class CHealtCheckMainResponse
    {
        private CHealtCheckResponse _CHealtCheckResponse;

        public CHealtCheckResponse HealthChecks
        {
            get { return _CHealtCheckResponse; }
            set
            {
                _CHealtCheckResponse = value;
            }
        }
    }

    /// <summary>
    /// Middle layer whose Response property holds a CStatusResponse. A caller reads the version as
    /// main.HealthChecks.Response.releaseVersion and must guard against null at each level when a
    /// key is absent.
    /// </summary>
    public class CHealtCheckResponse
    {
        private CStatusResponse _CStatusResponse;
        public CStatusResponse Response
        {
            get { return _CStatusResponse; }
            set
            {
                _CStatusResponse = value;
            }
        }
    }

    /// <summary>
    /// Outer wrapper for a lookup reply. The JSON must have a top-level Response object, which
    /// fills the CLookupResponse below.
    /// </summary>
    public class CLookupMainResponse
    {
        private CLookupResponse _CLookupResponse;

        public CLookupResponse Response
        {
            get { return _CLookupResponse; }
            set
            {
                _CLookupResponse = value;
            }
        }
    }

    /// <summary>
    /// Adds patientData to the inherited responseCode and responseDesc. All three keys sit side by
    /// side inside Response.
    /// </summary>
    public class CLookupResponse : CAVXResponse
    {
        private CPatientData _patientData;

        public CPatientData patientData
        {
            get
            {
                return _patientData;
            }
            set
            {
                _patientData = value;
            }
        }
    }

    /// <summary>
    /// sessionData is a List, so a JSON array of session objects fills it in array order. An empty
    /// array gives an empty list, while an absent key leaves it null, so callers need to check both
    /// cases before iterating.
    /// </summary>
    public class CPatientData
    {
        private string _ecn;
        private List<CSessionData> _sessionData;

        /// <summary>
        /// Bound by name as "ecn". It is held separately from the ecn in CSearchResult; nothing in
        /// these classes links the two.
        /// </summary>
        public string ecn
        {
            get
            {
                return _ecn;
            }
            set
            {
                _ecn = value;
            }
        }

        public List<CSessionData> sessionData
        {
            get
            {
                return _sessionData;
            }
            set
            {
                _sessionData = value;
            }
        }
    }

    /// <summary>
    /// Three strings bound by name under a session's patientInterface key, each held as text
    /// regardless of how the JSON encodes it.
    /// </summary>
    public class CPatientInterface
    {
        private string _humidifier;
        private string _heatedTube;
        private string _ambHumidity;

        public string humidifier
        {
            get
            {
                return _humidifier;
            }
            set
            {
                _humidifier = value;
            }
        }

        public string heatedTube
        {
            get
            {
                return _heatedTube;
            }
            set
            {
                _heatedTube = value;
            }
        }

        public string ambHumidity
        {
            get
            {
                return _ambHumidity;
            }
            set
            {
                _ambHumidity = value;
            }
        }
    }

    /// <summary>
    /// Outer wrapper for a search reply. Like the lookup wrapper, it expects a top-level Response
    /// object, here filled as a CSearchPatientIDResponse.
    /// </summary>
    public class CSearchPatientIDMainResponse
    {
        private CSearchPatientIDResponse _CSearchPatientIDResponse;

        public CSearchPatientIDResponse Response
        {
            get { return _CSearchPatientIDResponse; }
            set
            {
                _CSearchPatientIDResponse = value;
            }
        }
    }

    /// <summary>
    /// Adds a single searchResult object to the inherited code and description. It holds one
    /// result, not a list, so a JSON array under searchResult does not fit this shape.
    /// </summary>
    public class CSearchPatientIDResponse : CAVXResponse
    {
        private CSearchResult _searchResult;

        public CSearchResult searchResult
        {
            get { return _searchResult; }
            set { _searchResult = value; }
        }
    }

    /// <summary>
    /// Holds the two identifiers returned by a search. A caller can pass ecn on to a lookup, but
    /// that step is outside these classes.
    /// </summary>
    public class CSearchResult
    {
        private string _orgID;
        private string _ecn;

        public string orgID
        {
            get { return _orgID; }
            set { _orgID = value; }
        }
        public string ecn
        {
            get { return _ecn; }
            set { _ecn = value; }
        }

    }

    /// <summary>
    /// One element of patientData.sessionData. It combines two time strings with six nested blocks,
    /// each a reference that stays null when its key is missing.
    /// </summary>
    public class CSessionData
    {
        /// <summary>
        /// Both time values are strings, so ordering or comparing sessions by time requires the
        /// caller to parse them first.
        /// </summary>
        private string _receiptTime;
        private string _sessionDate;
        private CDeviceID _deviceID;
        private CUsage _usage;
        private CSettings _set;
        private CClinicalMetrics _clinicalMetrics;
        private CEvent _respEvents;
        private CPatientInterface _patientInterface;


        public string receiptTime
        {
            get
            {
                return _receiptTime;
            }
            set
            {
                _receiptTime = value;
            }
        }

        public string sessionDate
        {
            get
            {
                return _sessionDate;
            }
            set
            {
                _sessionDate = value;
            }
        }

        public CDeviceID deviceID
        {
            get
            {
                return _deviceID;
            }
            set
            {
                _deviceID = value;
            }
        }

        public CUsage usage
        {
            get
            {
                return _usage;
            }
            set
            {
                _usage = value;
            }
        }

        /// <summary>
        /// The property is named set, a contextual keyword that C# allows as an identifier. Its
        /// JSON key is therefore "set", and the property's own set accessor has nothing to do with
        /// that name.
        /// </summary>
        public CSettings set
        {
            get
            {
                return _set;
            }
            set
            {
                _set = value;
            }
        }

        public CClinicalMetrics clinicalMetrics
        {
            get
            {
                return _clinicalMetrics;
            }
            set
            {
                _clinicalMetrics = value;
            }
        }

        public CEvent respEvents
        {
            get
            {
                return _respEvents;
            }
            set
            {
                _respEvents = value;
            }
        }

        public CPatientInterface patientInterface
        {
            get
            {
                return _patientInterface;
            }
            set
            {
                _patientInterface = value;
            }
        }      
    }

    /// <summary>
    /// Fifteen settings values, all strings bound by property name. Nothing here enforces relations
    /// between them, such as a minimum staying at or below its maximum, so any such check belongs
    /// to the reader.
    /// </summary>
    public class CSettings
    {
        private string _press;
        private string _maxPress;
        private string _minPress;
        private string _eprType;
        private string _eprLevel;
        private string _odiThreshold;
        private string _iBREnable;
        private string _epapAutoEnable;
        private string _IPAP;
        private string _EPAP;
        private string _autosetResponse;
        private string _minEPAP;
        private string _maxEPAP;
        private string _minPS;
        private string _maxPS;

        public string press
        {
            get
            {
                return _press;
            }
            set
            {
                _press = value;
            }
        }

        public string maxPress
        {
            get
            {
                return _maxPress;
            }
            set
            {
                _maxPress = value;
            }
        }

        public string minPress
        {
            get
            {
                return _minPress;
            }
            set
            {
                _minPress = value;
            }
        }

        /// <summary>
        /// The property EPRType is backed by _eprType, and the serializer uses the property name.
        /// On read, a key spelled eprType still matches through the case-insensitive fallback; on
        /// write, it is emitted as EPRType.
        /// </summary>
        public string EPRType
        {
            get
            {
                return _eprType;
            }
            set
            {
                _eprType = value;
            }
        }

        public string EPRLevel
        {
            get
            {
                return _eprLevel;
            }
            set
            {
                _eprLevel = value;
            }
        }

        /// <summary>
        /// ODIThreshold follows the same rule as EPRType: the property name, not the lower-case
        /// field name, decides the written key.
        /// </summary>
        public string ODIThreshold
        {
            get
            {
                return _odiThreshold;
            }
            set
            {
                _odiThreshold = value;
            }
        }

        /// <summary>
        /// An enable flag held as text, so callers decide which string values count as on or off.
        /// </summary>
        public string iBREnable
        {
            get
            {
                return _iBREnable;
            }
            set
            {
                _iBREnable = value;
            }
        }

        /// <summary>
        /// EPAPAutoEnable is another text flag, named with different casing from its backing field,
        /// _epapAutoEnable.
        /// </summary>
        public string EPAPAutoEnable
        {
            get
            {
                return _epapAutoEnable;
            }
            set
            {
                _epapAutoEnable = value;
            }
        }

        public string IPAP
        {
            get
            {
                return _IPAP;
            }
            set
            {
                _IPAP = value;
            }
        }

        public string EPAP
        {
            get
            {
                return _EPAP;
            }
            set
            {
                _EPAP = value;
            }
        }

        public string autosetResponse
        {
            get
            {
                return _autosetResponse;
            }
            set
            {
                _autosetResponse = value;
            }
        }

        /// <summary>
        /// minEPAP, maxEPAP, minPS and maxPS are independent strings. A JSON reply may carry any
        /// subset of them, and the ones it omits stay null.
        /// </summary>
        public string minEPAP
        {
            get
            {
                return _minEPAP;
            }
            set
            {
                _minEPAP = value;
            }
        }

        public string maxEPAP
        {
            get
            {
                return _maxEPAP;
            }
            set
            {
                _maxEPAP = value;
            }
        }

        public string minPS
        {
            get
            {
                return _minPS;
            }
            set
            {
                _minPS = value;
            }
        }

        public string maxPS
        {
            get
            {
                return _maxPS;
            }
            set
            {
                _maxPS = value;
            }
        }



    }

    /// <summary>
    /// The inner health-check reply. It adds releaseVersion to the inherited code and description,
    /// all bound by name.
    /// </summary>
    public class CStatusResponse : CAVXResponse
    {
        string _releaseVersion;

        public string releaseVersion
        {
            get
            {
                return _releaseVersion;
            }
            set
            {
                _releaseVersion = value;
            }
        }
    }

    /// <summary>
    /// A session's usage block. duration is a single string, while maskOn and maskOff are separate
    /// lists of strings filled in JSON array order.
    /// </summary>
    public class CUsage
    {
        private string _duration;
        private List<string> _maskOn;
        private List<string> _maskOff;

        public string duration
        {
            get
            {
                return _duration;
            }
            set
            {
                _duration = value;
            }
        }

        /// <summary>
        /// Nothing here ties an entry in maskOn to one in maskOff, so any pairing by index, and any
        /// handling of unequal lengths, is up to the caller.
        /// </summary>
        public List<string> maskOn
        {
            get
            {
                return _maskOn;
            }
            set
            {
                _maskOn = value;
            }
        }

        public List<string> maskOff
        {
            get
            {
                return _maskOff;
            }
            set
            {
                _maskOff = value;
            }
        }
    }

}
