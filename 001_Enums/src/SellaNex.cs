/*
 * Parses API reply headers, wraps API failures in exceptions and provides helpers that reshape
 * JSON and pack ids into single numbers. ReplyHeader is filled by deserializing a JObject's text,
 * so the JsonProperty attributes on its private members take effect. The id helpers pack system,
 * panel, loop and point numbers into fixed decimal digit fields of one ulong. Most Compose methods
 * have a Decompose partner that splits the fields back out with division and modulo.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace SellaNex
{
	public struct ReplyHeader
	{
		private uint status;
		private string errMsg;
		/// <summary>
		/// The raw timestamp string is kept as received; Timestamp parses it on demand.
		/// </summary>
		[JsonProperty("ts")]
		private string ts;

		[JsonProperty("Status")]
		public uint Status
		{
			readonly get => status;
			private set => status = value;
		}

		[JsonIgnore]
		public ErrorCode StatusCode => (ErrorCode)(Status & 0xffff);
		[JsonIgnore]
		public bool Successful => StatusCode == ErrorCode.NOERROR;

		[JsonProperty("ErrMsg")]
		public string ErrMsg
		{
			readonly get => errMsg;
			private set => errMsg = value;
		}

		[JsonIgnore]
		public DateTime Timestamp { get => DateTime.Parse(ts, null, DateTimeStyles.RoundtripKind).ToLocalTime(); set => ts = value.ToString("O"); }

		/// <summary>
		/// Parses a JSON object into a ReplyHeader
		/// </summary>
		public static ReplyHeader ConstructReplyHeader(JObject jobject) => JsonConvert.DeserializeObject<ReplyHeader>(jobject.ToString(Formatting.None));
	}

	public class TalmenexAPIEXception : Exception
	{
		public TalmenexAPIEXception() : base() { }

		public TalmenexAPIEXception(string msg) : base(msg) { }
	}

	public class RESTTalmenexAPIException : TalmenexAPIEXception
	{
		public string APIMessage { get; private set; }
		public ErrorCode ErrorCode { get; private set; }

		/// <summary>
		/// With a null result, APIMessage stays null and the code is UNIMPLEMENTED.
		/// </summary>
		public RESTTalmenexAPIException(JObject result = null)
		{
			if (result != null)
			{
				APIMessage = (string)result.SelectToken("ErrMsg");
				// Unlike ReplyHeader.StatusCode, the whole Status value is cast with no 16-bit
				// mask.
				ErrorCode = (ErrorCode)(int)result.SelectToken("Status");
			}
			else
			{
				APIMessage = result?.ToString(Formatting.None);
				ErrorCode = ErrorCode.UNIMPLEMENTED;
			}
		}

		/// <summary>
		/// Gives the enum name, then the API text, for example "UNIMPLEMENTED: " when there is no
		/// message.
		/// </summary>
		public override string Message => ErrorCode.ToString() + ": " + APIMessage;
	}

	public class WSTalmenexAPIException : TalmenexAPIEXception
	{
		public WSTalmenexAPIException() : base() { }

		public WSTalmenexAPIException(string msg) : base(msg) { }
	}

	public static class SellaNexHelper
	{
		/// <summary>
		/// Turns an object keyed by numeric ids into an array, adding each key as an "Id" field.
		/// For example, {"12":{"Name":"a"}} becomes [{"Name":"a","Id":12}]. Array-valued entries
		/// are dropped. The value objects are changed in place, not copied.
		/// </summary>
		public static JToken FlattenArrays(this JToken input)
		{
			System.Collections.Generic.List<JToken> properties = new System.Collections.Generic.List<JToken>(input.Children());

			JArray ret = new JArray();

			for (int i = 0; i < properties.Count; i++)
			{
				JProperty property = (JProperty)properties[i];

				JToken val = property.Value;
				if (!(val is JArray))
				{
					val["Id"] = ulong.Parse(property.Name);

					// The children are copied first because the loop replaces properties of val
					// while walking them.
					System.Collections.Generic.List<JToken> valProperties = new System.Collections.Generic.List<JToken>(val.Children());
					for (int j = 0; j < valProperties.Count; j++)
					{
						JProperty prop = (JProperty)valProperties[j];

						if (prop.Value is JContainer)
						{
							// Nested objects are flattened the same way, which needs their keys to
							// be numeric too.
							val[prop.Name] = FlattenArrays(prop.Value);
						}
					}

					ret.Add(val);
				}
			}

			return ret;
		}

		/// <summary>
		/// A null value stays null, and a string no longer than maxLength is returned whole.
		/// </summary>
		public static string WithMaxLength(this string value, int maxLength) => value?[..Math.Min(value.Length, maxLength)];

		/// <summary>
		/// Relies on the device kinds being declared next to each other in FireItem, from
		/// CONTROLLER to IFM16IO.
		/// </summary>
		public static bool IsDevice(FireItem item) => FireItem.CONTROLLER <= item && item <= FireItem.IFM16IO;

		/// <summary>
		/// The panel takes the low three digits, so system 7 with panel 12 gives 7012.
		/// </summary>
		public static ulong ComposePanelUId(uint systemId, uint panelId) => systemId * 1000ul + panelId;
		public static (uint, uint) DecomposePanelUId(ulong panelUId) => ((uint)(panelUId / 1000), (uint)(panelUId % 1000));
		public static ulong ComposeLoopUId(uint systemId, uint panelId, uint loopTypeIdx) => systemId * 100000000ul + panelId * 100000ul + loopTypeIdx;
		public static (uint, uint, uint) DecomposeLoopUId(ulong loopUId) => ((uint)(loopUId / 100000000), (uint)(loopUId / 100000 % 1000), (uint)(loopUId % 100000));
		/// <summary>
		/// The loop type sits above two digits of loop index, and CONTROLLER is stored as type 0.
		/// Type 3 with loop 2 gives 302.
		/// </summary>
		public static uint ComposeLoopTypeIdx(uint loopType, uint loopIdx) => (loopType == (ulong)FireItem.CONTROLLER ? 0u : loopType) * 100u + loopIdx;
		public static (uint, uint) DecomposeLoopTypeIdx(uint loopTypeIdx) => (loopTypeIdx / 100u, loopTypeIdx % 100);
		/// <summary>
		/// The layout is system, then panel in three digits, loopTypeIdx in five digits and point
		/// in three digits. Values 1, 2, 101 and 5 give 100200101005.
		/// </summary>
		public static ulong ComposePointUId(uint systemId, uint panelId, uint loopTypeIdx, uint pointId) => systemId * 100000000000ul + panelId * 100000000ul + loopTypeIdx * 1000ul + pointId;
		public static (uint, uint, uint, uint) DecomposePointUId(ulong pointUId) => ((uint)(pointUId / 100000000000), (uint)(pointUId / 100000000 % 1000), (uint)(pointUId / 1000 % 100000), (uint)(pointUId % 1000));
		/// <summary>
		/// The point number is split into module index pointId / 4 and channel pointId % 4. Point 9
		/// becomes module 2, channel 1.
		/// </summary>
		public static ulong ComposeIFM4IOUId(uint systemId, uint panelId, uint pointId) => ComposePointUId(systemId, panelId, ComposeLoopTypeIdx((uint)FireItem.IFM4IO, pointId / 4), pointId % 4);
		/// <summary>
		/// The point is rebuilt as channel + module * 4, with 1 + 2 * 4 = 9. Only the last digit of
		/// the loop index is read, so this holds only for module indexes below 10.
		/// </summary>
		public static (uint, uint, uint, uint) DecomposeIFM4IOUId(ulong ifm4ioUId) => ((uint)(ifm4ioUId / 100000000000), (uint)(ifm4ioUId / 100000000 % 1000), (uint)FireItem.IFM4IO, (uint)(ifm4ioUId % 1000) + (uint)(ifm4ioUId / 1000 % 10) * 4);
		public static ulong ComposeIFM4RUId(uint systemId, uint panelId, uint pointId) => ComposePointUId(systemId, panelId, ComposeLoopTypeIdx((uint)FireItem.IFM4R, pointId / 4), pointId % 4);
		public static (uint, uint, uint, uint) DecomposeIFM4RUId(ulong ifm4rUId) => ((uint)(ifm4rUId / 100000000000), (uint)(ifm4rUId / 100000000 % 1000), (uint)FireItem.IFM4R, (uint)(ifm4rUId % 1000) + (uint)(ifm4rUId / 1000 % 10) * 4);
		/// <summary>
		/// PSU points are grouped in threes, not fours.
		/// </summary>
		public static ulong ComposePSUUId(uint systemId, uint panelId, uint pointId) => ComposePointUId(systemId, panelId, ComposeLoopTypeIdx((uint)FireItem.PSU, pointId / 3), pointId % 3);
		public static (uint, uint, uint, uint) DecomposePSUUId(ulong psuUId) => ((uint)(psuUId / 100000000000), (uint)(psuUId / 100000000 % 1000), (uint)FireItem.PSU, (uint)(psuUId % 1000) + (uint)(psuUId / 1000 % 10) * 3);
		public static ulong ComposeIFM16IOUId(uint systemId, uint panelId, uint pointId) => ComposePointUId(systemId, panelId, ComposeLoopTypeIdx((uint)FireItem.IFM16IO, pointId / 16), pointId % 16);
		public static (uint, uint, uint, uint) DecomposeIFM16IOUId(ulong ifm16ioUId) => ((uint)(ifm16ioUId / 100000000000), (uint)(ifm16ioUId / 100000000 % 1000), (uint)FireItem.IFM16IO, (uint)(ifm16ioUId % 1000) + (uint)(ifm16ioUId / 1000 % 10) * 16);
		/// <summary>
		/// Zones take four low digits, below a three-digit panel field.
		/// </summary>
		public static ulong ComposeZoneUId(uint systemId, uint panelId, uint zoneId) => systemId * 10000000ul + panelId * 10000ul + zoneId;
		public static (uint, uint, uint) DecomposeZoneUId(ulong zoneUId) => ((uint)(zoneUId / 10000000), (uint)(zoneUId / 10000 % 1000), (uint)(zoneUId % 10000));
		public static ulong ComposeGroupUId(uint systemId, uint panelId, uint groupId) => systemId * 1000000ul + panelId * 1000ul + groupId;
		public static (uint, uint, uint) DecomposeGroupUId(ulong groupUId) => ((uint)(groupUId / 1000000), (uint)(groupUId / 1000 % 1000), (uint)(groupUId % 1000));
		public static ulong ComposeTimerUId(uint systemId, uint panelId, uint timerId) => systemId * 100000ul + panelId * 100ul + timerId;
		public static (uint, uint, uint) DecomposeTimerUId(ulong timerUId) => ((uint)(timerUId / 100000), (uint)(timerUId / 100 % 1000), (uint)(timerUId % 100));
		/// <summary>
		/// 96 is subtracted from the id before packing, so id 97 gives 01 in the two-digit field.
		/// </summary>
		public static ulong ComposeExtinguisherUId(uint systemId, uint panelId, uint extinguisherId) => systemId * 100000ul + panelId * 100ul + extinguisherId - 96u;
		public static (uint, uint, uint) DecomposeExtinguisherUId(ulong extinguisherUId) => ((uint)(extinguisherUId / 100000), (uint)(extinguisherUId / 100 % 1000), (uint)(extinguisherUId % 100));

		/// <summary>
		/// Plain points use loop type 0, and a negative loopId means loop 1. Kinds not listed give
		/// 0.
		/// </summary>
		public static ulong ComposePointUIdByFireItem(FireItem type, uint systemId, uint panelId, uint pointId, int loopId = -1) => type switch
		{
			FireItem.POINT => ComposePointUId(systemId, panelId, ComposeLoopTypeIdx(0u, (uint)(loopId < 0 ? 1 : loopId)), pointId),
			FireItem.IFM4IO => ComposeIFM4IOUId(systemId, panelId, pointId),
			FireItem.IFM4R => ComposeIFM4RUId(systemId, panelId, pointId),
			FireItem.PSU => ComposePSUUId(systemId, panelId, pointId),
			FireItem.IFM16IO => ComposeIFM16IOUId(systemId, panelId, pointId),
			_ => 0ul,
		};
	}
}
