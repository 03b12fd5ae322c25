/*
 * Represents a SCRIPT element of an OSD document. It records when a script runs (timing and event)
 * and whether it is protected, waited on or external. It also holds an optional timeout, an
 * optional success or abort result code, and content as either an HREF or a SCRIPTBODY child.
 * FromXmlNode reads every attribute and the content child into locals, builds the element through
 * the constructor, then applies condition, result, wait, timeout and content through the
 * properties. GetXmlElement writes the attributes in a fixed order followed by at most one content
 * child, and parsing follows BeginElementParsing, the Processed calls, then EndElementParsing.
 */
using System;
using System.Xml;

using LorveVo.LibV.Metadata.Structures;

namespace LorveVo.LibV.Metadata.Osd
{
    /// <remarks>Based on the OSD Schema 1.0</remarks>
    public class OsdScriptElement: OsdElementBase
    {
        #region Fields
        string _content;

        /// <summary>
        /// Always written as PROTECT, unlike the nullable flags.
        /// </summary>
        private bool _protect;

        private bool? _wait;

        private OsdScriptTiming _timing;

        private OsdScriptEvent _event;

        /// <summary>
        /// Selects which of ResultValue's two attributes is written; FromXmlNode sets it to None
        /// when neither is present.
        /// </summary>
        private OsdScriptConditional _condition;

        /// <summary>
        /// Null means no TIMEOUT attribute is written.
        /// </summary>
        private int? _timeout;

        /// <summary>
        /// Chooses which child element holds Content: HREF for Href, SCRIPTBODY for Scriptbody.
        /// </summary>
        private OsdScriptType _type;

        /// <summary>
        /// Only written when Condition is SuccessResult or AbortResult; otherwise it is kept but
        /// not serialized.
        /// </summary>
        private int _result;

        /// <summary>
        /// Null leaves the EXTERN attribute out; a value is written as TRUE or FALSE.
        /// </summary>
        private bool? _extern;
        #endregion

        #region Properties
        public bool? Extern
        {
            get
            {
                return this._extern;
            }
            set
            {
                this._extern = value;
            }
        }

        public bool Protect
        {
            get
            {
                return this._protect;
            }
            set
            {
                this._protect = value;
            }
        }

        public bool? Wait
        {
            get
            {
                return this._wait;
            }
            set
            {
                this._wait = value;
            }
        }

        public OsdScriptTiming Timing
        {
            get
            {
                return this._timing;
            }
            set
            {
                this._timing = value;
            }
        }

        public OsdScriptEvent Event
        {
            get
            {
                return this._event;
            }
            set
            {
                this._event = value;
            }
        }

        public OsdScriptConditional Condition
        {
            get
            {
                return this._condition;
            }
            set
            {
                this._condition = value;
            }
        }

        public int? Timeout
        {
            get
            {
                return this._timeout;
            }
            set
            {
                this._timeout = value;
            }
        }

        public string Content
        {
            get
            {
                return this._content;
            }
            set
            {
                this._content = value;
            }
        }

        public OsdScriptType Type
        {
            get
            {
                return this._type;
            }
            set
            {
                this._type = value;
            }
        }

        /// <summary>
        /// Indicates the specific result value of the <see cref="Condition"/> property is set to <see cref="OsdScriptConditional.SuccessResult"/> or <see cref="OsdScriptConditional.AbortResult"/>.
        /// </summary>
        public int ResultValue
        {
            get
            {
                return this._result;
            }
            set
            {
                this._result = value;
            }
        }
        #endregion

        #region Ctors
        /// <summary>
        /// Content, condition, result, wait and timeout are not set here; FromXmlNode assigns them
        /// through the properties afterwards.
        /// </summary>
        public OsdScriptElement(OsdScriptType typeOfScript, OsdScriptTiming scriptTiming, 
            OsdScriptEvent scriptEvent, bool runProtected, bool? runExtern)
        {
            this._type = typeOfScript;
            this._timing = scriptTiming;
            this._event = scriptEvent;
            this._protect = runProtected;
            this.Extern = runExtern;
        }
        #endregion

        #region Methods
        #region Xml Serialization Helpers
        internal XmlElement GetXmlElement(XmlDocument osdDocument)
        {
            XmlElement xmlEl = osdDocument.CreateElement("SCRIPT");

            {
                XmlAttribute timing = osdDocument.CreateAttribute("TIMING");
                // Timing and event are upper-cased with the invariant culture, so FromXmlNode runs
                // them through OsdValueConverter.ToEnumName before Enum.Parse.
                timing.InnerText = this._timing.ToString().ToUpperInvariant();
                xmlEl.Attributes.Append(timing);
            }

            {
                XmlAttribute scriptEvent = osdDocument.CreateAttribute("EVENT");
                scriptEvent.InnerText = this._event.ToString().ToUpperInvariant();
                xmlEl.Attributes.Append(scriptEvent);
            }

            {
                XmlAttribute protect = osdDocument.CreateAttribute("PROTECT");
                protect.InnerText = this._protect.ToString().ToUpper();
                xmlEl.Attributes.Append(protect);
            }

            if (_wait.HasValue)
            {
                XmlAttribute wait = osdDocument.CreateAttribute("WAIT");
                // Inside this branch the nullable has a value, so ToString gives True or False,
                // written as TRUE or FALSE.
                wait.InnerText = this._wait.ToString().ToUpper();
                xmlEl.Attributes.Append(wait);
            }

            if (_timeout.HasValue)
            {
                XmlAttribute timeout = osdDocument.CreateAttribute("TIMEOUT");
                timeout.InnerText = this._timeout.ToString();
                xmlEl.Attributes.Append(timeout);
            }

            // At most one of SUCCESSRESULT and ABORTRESULT is written, both carrying ResultValue,
            // and with any other condition neither appears; for example, Condition AbortResult
            // with ResultValue 3 writes ABORTRESULT="3".
            if (this._condition == OsdScriptConditional.SuccessResult)
            {
                XmlAttribute successResult = osdDocument.CreateAttribute("SUCCESSRESULT");
                successResult.InnerText = _result.ToString();
                xmlEl.Attributes.Append(successResult);
            }
            else if (this._condition == OsdScriptConditional.AbortResult)
            {
                XmlAttribute abortResult = osdDocument.CreateAttribute("ABORTRESULT");
                abortResult.InnerText = _result.ToString();
                xmlEl.Attributes.Append(abortResult);
            }

            if (this._extern.HasValue)
            {
                XmlAttribute extern1 = osdDocument.CreateAttribute("EXTERN");

                extern1.InnerText = this._extern.Value.ToString().ToUpper();
                xmlEl.Attributes.Append(extern1);
            }

            // For any type other than Href or Scriptbody no content child is written and Content
            // is dropped.
            if (this._type == OsdScriptType.Href)
            {
                XmlElement scriptHref = osdDocument.CreateElement("HREF");
                scriptHref.InnerText = this._content;
                xmlEl.AppendChild(scriptHref);
            }
            else if (this._type == OsdScriptType.Scriptbody)
            {
                XmlElement scriptBody = osdDocument.CreateElement("SCRIPTBODY");
                scriptBody.InnerText = this._content;
                xmlEl.AppendChild(scriptBody);
            }

            this.AddUnrecognizedElementsBack(xmlEl);
            return xmlEl;
        }

        internal static OsdScriptElement FromXmlNode(XmlNode xn)
        {
            if (xn == null) return null;

            string content = null;
            // Href is the fallback type when neither SCRIPTBODY nor HREF is present; content then
            // stays null.
            OsdScriptType type = OsdScriptType.Href;
            // TIMING, EVENT and PROTECT are required: a missing one makes the indexer return null
            // and the InnerText access throw.
            OsdScriptTiming timing = (OsdScriptTiming)Enum.Parse(typeof(OsdScriptTiming), OsdValueConverter.ToEnumName(xn.Attributes["TIMING"].InnerText));
            OsdScriptEvent scriptEvent = (OsdScriptEvent)Enum.Parse(typeof(OsdScriptEvent), OsdValueConverter.ToEnumName(xn.Attributes["EVENT"].InnerText));

            bool protectBool = false;
            XmlAttribute protect = xn.Attributes["PROTECT"];
            // A PROTECT value that is not boolean text leaves protectBool false, since TryParse
            // writes false on failure.
            bool.TryParse(protect.InnerText, out protectBool);

            XmlAttribute timeout = xn.Attributes["TIMEOUT"];
            XmlAttribute wait = xn.Attributes["WAIT"];

            XmlAttribute success = xn.Attributes["SUCCESSRESULT"];
            XmlAttribute abort = xn.Attributes["ABORTRESULT"];

            XmlAttribute extern1 = xn.Attributes["EXTERN"];
            
            int? timeOut = null;
            if (timeout != null)
            {
                int value = -1;
                // An unparseable TIMEOUT leaves timeOut null, so the value is dropped rather than
                // stored as -1.
                if (int.TryParse(timeout.InnerText, out value))
                    timeOut = value;
            }
            bool? waitForEmulation = null;
            if (wait != null)
            {
                bool waitVal = false;
                if (bool.TryParse(wait.InnerText, out waitVal))
                    waitForEmulation = waitVal;
            }

            OsdScriptConditional condition = OsdScriptConditional.None;
            int result = 0;

            // If both SUCCESSRESULT and ABORTRESULT appear, the abort check runs second and wins,
            // taking its own number as the result; an unparseable number sets result to 0, because
            // TryParse writes 0 on failure.
            if (success != null)
            {
                condition = OsdScriptConditional.SuccessResult;
                int.TryParse(success.InnerText, out result);
            }
            if (abort != null)
            {
                condition = OsdScriptConditional.AbortResult;
                int.TryParse(abort.InnerText, out result);
            }

            bool? externValue = null;
            if (extern1 != null)
            {
                bool extern2 = false;
                if (bool.TryParse(extern1.InnerText, out extern2))
                    externValue = extern2;
            }

            // SCRIPTBODY takes precedence: HREF is looked up only when no SCRIPTBODY child exists,
            // so scriptHrefNode stays null in that case.
            XmlNode scriptBodyNode = xn.SelectSingleNode("SCRIPTBODY");
            XmlNode scriptHrefNode = null;
            if (scriptBodyNode != null)
            {
                type = OsdScriptType.Scriptbody;
                content = scriptBodyNode.InnerText;
            }
            else
            {
                scriptHrefNode = xn.SelectSingleNode("HREF");

                if (scriptHrefNode != null)
                {
                    type = OsdScriptType.Href;
                    content = scriptHrefNode.InnerText;
                }
            }

            OsdScriptElement element = new OsdScriptElement(type, timing, scriptEvent, protectBool, externValue);

            element.Condition = condition;
            element.ResultValue = result;

            // These checks keep the constructor's null values when WAIT or TIMEOUT was absent or
            // unparseable.
            if (waitForEmulation != null)
                element.Wait = waitForEmulation;
            if (timeOut != null)
                element.Timeout = timeOut.Value;

            element.BeginElementParsing(xn);
            // Either node may be null here, as may any attribute below that was absent from the
            // source.
            element.ProcessedElement(scriptBodyNode);
            element.ProcessedElement(scriptHrefNode);


            element.ProcessedAttribute(protect);
            element.ProcessedAttribute(wait);
            element.ProcessedAttribute(timeout);
            element.ProcessedAttribute(success);
            element.ProcessedAttribute(abort);
            element.ProcessedAttribute(extern1);

            // Content is assigned last, after the constructor; the type chosen above decides which
            // child GetXmlElement will wrap it in.
            element.Content = content;

            element.EndElementParsing();
            return element;
        }
        #endregion
        #endregion
    }
}
