/*
 * Checks the pure helpers of the SellaNex client with no server involved. These cover the UId
 * compose and decompose pairs, loop type indexes, device classification, string cutting, the
 * flattening of keyed JSON objects, reply header parsing, and the JSON mapping of FireSystem and
 * FireDevice. Most id checks are round trips from the parts to a UId and back, so they hold
 * whatever the packing is. A few checks pin the packed value itself, such as the panel UId and the
 * loop type index.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SellaNex;
using SellaNex.Data;
using System;
using Xunit;

namespace PriviRo.Tests
{
	// Rules of the cloud client (001_Enums) that need no server.
	public class SellaNexRulesTests
	{
		[Fact]
		public void CompoundIdsComposeAndDecomposeToTheirParts()
		{
			// System 101 and panel 1 pack to 101001, and 101001 unpacks to the same pair.
			Assert.Equal(101001ul, SellaNexHelper.ComposePanelUId(101, 1));
			Assert.Equal((101u, 1u), SellaNexHelper.DecomposePanelUId(101001));
			Assert.Equal((101u, 2u, 7u), SellaNexHelper.DecomposeLoopUId(SellaNexHelper.ComposeLoopUId(101, 2, 7)));
			Assert.Equal((101u, 2u, 7u, 33u), SellaNexHelper.DecomposePointUId(SellaNexHelper.ComposePointUId(101, 2, 7, 33)));
			Assert.Equal((101u, 2u, 4001u), SellaNexHelper.DecomposeZoneUId(SellaNexHelper.ComposeZoneUId(101, 2, 4001)));
			Assert.Equal((101u, 2u, 17u), SellaNexHelper.DecomposeGroupUId(SellaNexHelper.ComposeGroupUId(101, 2, 17)));
			Assert.Equal((101u, 2u, 5u), SellaNexHelper.DecomposeTimerUId(SellaNexHelper.ComposeTimerUId(101, 2, 5)));
			// extinguishers are numbered from block 96
			Assert.Equal((101u, 2u, 3u), SellaNexHelper.DecomposeExtinguisherUId(SellaNexHelper.ComposeExtinguisherUId(101, 2, 99)));
		}

		[Fact]
		public void ControllerLoopsHaveLoopTypeZeroAndModuleLoopsKeepTheirType()
		{
			// For a controller, the loop type index is the bare loop index, 3. For a module type
			// the packed value differs, and decomposing 13303 gives back the type and the index 3.
			Assert.Equal(3u, SellaNexHelper.ComposeLoopTypeIdx((uint)FireItem.CONTROLLER, 3));
			Assert.Equal(13303u, SellaNexHelper.ComposeLoopTypeIdx((uint)FireItem.IFM4IO, 3));
			Assert.Equal(((uint)FireItem.IFM4IO, 3u), SellaNexHelper.DecomposeLoopTypeIdx(13303));
		}

		[Fact]
		public void ModulePointsSplitTheirIndexIntoLoopAndPoint()
		{
			// IFM4IO: 4 points per module, IFM4R: 4, PSU: 3, IFM16IO: 16
			Assert.Equal((101u, 1u, (uint)FireItem.IFM4IO, 9u), SellaNexHelper.DecomposeIFM4IOUId(SellaNexHelper.ComposeIFM4IOUId(101, 1, 9)));
			// Each index here lies beyond the first module of its type (6 > 4, 5 > 3, 20 > 16), so
			// the split into module and point within it must be undone exactly.
			Assert.Equal((101u, 1u, (uint)FireItem.IFM4R, 6u), SellaNexHelper.DecomposeIFM4RUId(SellaNexHelper.ComposeIFM4RUId(101, 1, 6)));
			Assert.Equal((101u, 1u, (uint)FireItem.PSU, 5u), SellaNexHelper.DecomposePSUUId(SellaNexHelper.ComposePSUUId(101, 1, 5)));
			Assert.Equal((101u, 1u, (uint)FireItem.IFM16IO, 20u), SellaNexHelper.DecomposeIFM16IOUId(SellaNexHelper.ComposeIFM16IOUId(101, 1, 20)));
		}

		[Fact]
		public void PointUIdByFireItemChoosesTheLoopOfItsType()
		{
			// For POINT the last argument is the loop, and when it is left out loop 1 is used.
			Assert.Equal(SellaNexHelper.ComposePointUId(101, 1, 2, 33), SellaNexHelper.ComposePointUIdByFireItem(FireItem.POINT, 101, 1, 33, 2));
			Assert.Equal(SellaNexHelper.ComposePointUId(101, 1, 1, 33), SellaNexHelper.ComposePointUIdByFireItem(FireItem.POINT, 101, 1, 33));
			// For PSU the call gives the same UId as ComposePSUUId with index 4.
			Assert.Equal(SellaNexHelper.ComposePSUUId(101, 1, 4), SellaNexHelper.ComposePointUIdByFireItem(FireItem.PSU, 101, 1, 4));
			// A type that is neither a point nor a module gives 0.
			Assert.Equal(0ul, SellaNexHelper.ComposePointUIdByFireItem(FireItem.ZONE, 101, 1, 4));
		}

		[Fact]
		public void DevicesArePointsAndModulesOnly()
		{
			Assert.True(SellaNexHelper.IsDevice(FireItem.POINT));
			Assert.True(SellaNexHelper.IsDevice(FireItem.IFM16IO));
			// Loops and panels carry devices but are not devices themselves.
			Assert.False(SellaNexHelper.IsDevice(FireItem.LOOP));
			Assert.False(SellaNexHelper.IsDevice(FireItem.PANEL));
		}

		[Fact]
		public void WithMaxLengthCutsLongStringsOnly()
		{
			Assert.Equal("abc", "abcdef".WithMaxLength(3));
			Assert.Equal("ab", "ab".WithMaxLength(3));
			// A null string is returned as null rather than throwing.
			Assert.Null(((string)null).WithMaxLength(3));
		}

		[Fact]
		public void FlattenArraysTurnsKeyedObjectsIntoArraysWithTheKeyAsId()
		{
			// Each object keyed by ids becomes an array whose elements carry the key as an Id
			// field, at every depth, and an empty keyed object becomes an empty array.
			JToken flat = JObject.Parse("{'7':{'Name':'a','Panels':{'7001':{'Name':'p','Zones':{}}}}}").FlattenArrays();
			Assert.Equal(7ul, (ulong)flat[0]["Id"]);
			Assert.Equal(7001ul, (ulong)flat[0]["Panels"][0]["Id"]);
			Assert.Empty((JArray)flat[0]["Panels"][0]["Zones"]);
		}

		[Fact]
		public void ReplyHeaderIsSuccessfulOnlyWhenTheLowWordIsZero()
		{
			// 196608 is 3 × 65536, so only the high word is set and the reply still counts as
			// successful; ts is read into Timestamp.
			ReplyHeader ok = ReplyHeader.ConstructReplyHeader(JObject.Parse("{'Status':196608,'ErrMsg':'','ts':'2026-01-02T03:04:05Z'}"));
			// Status 17 has a nonzero low word, maps to AUTHFAILED and keeps its ErrMsg.
			ReplyHeader bad = ReplyHeader.ConstructReplyHeader(JObject.Parse("{'Status':17,'ErrMsg':'auth'}"));
			Assert.True(ok.Successful);
			Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), ok.Timestamp.ToUniversalTime());
			Assert.False(bad.Successful);
			Assert.Equal(ErrorCode.AUTHFAILED, bad.StatusCode);
			Assert.Equal("auth", bad.ErrMsg);
			// The exception's message is the status name, a colon and the ErrMsg.
			Assert.Equal("AUTHFAILED: auth", new RESTTalmenexAPIException(JObject.Parse("{'Status':17,'ErrMsg':'auth'}")).Message);
		}

		[Fact]
		public void FireSystemMapsIntFlagsDatesAndCommandBits()
		{
			// Integers 0 and 1 become bools, an empty date string becomes null, and CmdFlags,
			// NetworkStatus and MapChecksum are read through the Can..., network and HasMaps
			// properties.
			FireSystem sys = JsonConvert.DeserializeObject<FireSystem>("{'Id':5,'Enabled':1,'Favorite':0,'Master':1,'EnrollDate':'2024-05-06T07:08:09Z','LastReportDate':'','CmdFlags':5,'NetworkStatus':4,'CmdVersion':2,'PanelGwId':null,'MapChecksum':0,'counter_1':3}");
			Assert.True(sys.Enabled);
			Assert.False(sys.Favorite);
			Assert.True(sys.Master);
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), sys.EnrollDate.Value.ToUniversalTime());
			Assert.Null(sys.LastReportDate);
			// LastCommunicationDate is absent from the JSON, so it stays null.
			Assert.Null(sys.LastCommunicationDate);
			// CmdFlags 5 has two bits set, which read as CanReset and CanExclude, while CanSilence
			// stays clear.
			Assert.True(sys.CanReset);
			Assert.False(sys.CanSilence);
			Assert.True(sys.CanExclude);
			// NetworkStatus 4 reads as online and not dead, with HasReadCfgError set.
			Assert.True(sys.IsOnline);
			Assert.False(sys.IsDead);
			Assert.True(sys.HasReadCfgError);
			Assert.False(sys.HasMaps);
			// counter_1 maps to AlarmCounter.
			Assert.Equal(3u, sys.AlarmCounter);
			sys.Favorite = true;
			sys.EnrollDate = null;
			// Serializing back writes the bool as 1 and the null date as an empty string, the same
			// shapes the reader accepts.
			JObject back = JObject.FromObject(sys);
			Assert.Equal(1, (int)back["Favorite"]);
			Assert.Equal("", (string)back["EnrollDate"]);
		}

#pragma warning disable CS0618
		[Fact]
		public void FireDeviceMapsIntFlagsAndDates()
		{
			// FireDevice follows the same rules as FireSystem: 0 and 1 become bools, and an empty
			// date becomes null.
			FireDevice dev = JsonConvert.DeserializeObject<FireDevice>("{'Id':5,'Compliant':1,'Hornet':0,'EnrollDate':'','LastCommunicationDate':'2024-05-06T07:08:09Z'}");
			Assert.True(dev.Compliant);
			Assert.False(dev.Hornet);
			Assert.Null(dev.EnrollDate);
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), dev.LastCommunicationDate.Value.ToUniversalTime());
		}
#pragma warning restore CS0618
	}
}
