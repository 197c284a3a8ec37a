/*
 * Abstract serializable base for measurements, holding a type name, a parameter string, and
 * instrument and measurement ids that start at -1. The KnownType attributes let a
 * DataContractSerializer built for the base type write the listed subclasses. Output is XML
 * through DataContractSerializer or JSON through Newtonsoft.Json, either as a string or written to
 * a caller-supplied stream.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace SolvoZo.Betta.Data
{
    [Serializable, DataContract(Namespace = "")]
    [KnownType(typeof(BasicMeasurement))]
    [KnownType(typeof(TimeHistoryMeasurement))]
    [KnownType(typeof(AudioMeasurement))]
    public abstract class Measurement
    {
        private string typeName;
        private string parameterData;

        private int instrumentID;
        private long measurementID;

        /// <summary>
        /// Both ids start at -1, and parameterData starts null even though its setter rejects null.
        /// </summary>
        protected Measurement()
        {
            instrumentID = -1;
            measurementID = -1;
            parameterData = null;
        }

        [DataMember]
        public string TypeName
        {
            get { return typeName; }
            set { 
                Contract.Requires<ArgumentNullException>(value != null); 
                typeName = value; 
            }
        }

        [DataMember]
        public string ParameterData
        {
            get { return parameterData; }
            set { 
                Contract.Requires<ArgumentNullException>(value != null); 
                parameterData = value; 
            }
        }

        /// <summary>
        /// Neither id has DataMember, so the DataContract serializer leaves them out of the XML,
        /// and Newtonsoft.Json, which honours DataContract opt-in, leaves them out of the JSON.
        /// </summary>
        public int InstrumentID
        {
            get { return instrumentID; }
            set { instrumentID = value; }
        }

        public long MeasurementID
        {
            get { return measurementID; }
            set { measurementID = value; }
        }

        public string ToXml()
        {
            // Built for the base type, so the root element is the base contract and the concrete
            // subclass is recorded through its KnownType entry.
            DataContractSerializer serializer = new DataContractSerializer(typeof(Measurement));

            using (StringWriter sw = new StringWriter())
            using (XmlTextWriter xtw = new XmlTextWriter(sw))
            {
                serializer.WriteObject(xtw, this);
                // Flushes so that everything buffered in the XmlTextWriter reaches the
                // StringWriter before its text is read.
                xtw.Flush();
                return sw.ToString();
            }
        }

        public void ToXml(Stream stream)
        {
            Contract.Requires<ArgumentNullException>(stream != null);
            Contract.Requires<ArgumentException>(stream.CanWrite);

            DataContractSerializer serializer = new DataContractSerializer(typeof(Measurement));
            serializer.WriteObject(stream, this);
        }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Writes the JSON as UTF-8 without a byte order mark. The stream is neither flushed nor
        /// closed, so the caller keeps ownership of it.
        /// </summary>
        public void ToJson(Stream stream)
        {
            Contract.Requires<ArgumentNullException>(stream != null);
            Contract.Requires<ArgumentException>(stream.CanWrite);

            string json = ToJson();
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(json);

            stream.Write(buf, 0, buf.Length);
        }
    }
}
