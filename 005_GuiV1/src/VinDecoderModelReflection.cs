/*
 * Holds the reflection descriptor for gui/v1/vin_decoder_model.proto. The static constructor
 * builds it once from embedded serialized descriptor bytes and binds each message in it to its C#
 * type: DecodedVehicle and its manufacturer, model, model year, engine and ECU types.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Gui.V1 {

  /// <summary>Holder for reflection information generated from gui/v1/vin_decoder_model.proto</summary>
  public static class VinDecoderModelReflection {

    #region Descriptor
    /// <summary>File descriptor for gui/v1/vin_decoder_model.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Non-null once the static constructor has run, which the runtime does before the first
      // access.
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static VinDecoderModelReflection() {
      // The base64 text is decoded into the serialized file descriptor bytes that
      // FromGeneratedCode parses below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ch5ndWkvdjEvdmluX2RlY29kZXJfbW9kZWwucHJvdG8SBmd1aS52MSLuAgoO",
            "RGVjb2RlZFZlaGljbGUSEgoEdHlwZRgBIAEoCVIEdHlwZRJGCgxtYW51ZmFj",
            "dHVyZXIYAiABKAsyIi5ndWkudjEuRGVjb2RlZFZlaGljbGVNYW51ZmFjdHVy",
            "ZXJSDG1hbnVmYWN0dXJlchIxCgVtb2RlbBgDIAEoCzIbLmd1aS52MS5EZWNv",
            "ZGVkVmVoaWNsZU1vZGVsUgVtb2RlbBI+Cgptb2RlbF95ZWFyGAQgASgLMh8u",
            "Z3VpLnYxLkRlY29kZWRWZWhpY2xlTW9kZWxZZWFyUgltb2RlbFllYXISKgoR",
            "bW9kZWxfeWVhcl9lbmdpbmUYBSABKAlSD21vZGVsWWVhckVuZ2luZRI0CgZl",
            "bmdpbmUYBiABKAsyHC5ndWkudjEuRGVjb2RlZFZlaGljbGVFbmdpbmVSBmVu",
            "Z2luZRIrCgNlY3UYByABKAsyGS5ndWkudjEuRGVjb2RlZFZlaGljbGVFY3VS",
            "A2VjdSJCChpEZWNvZGVkVmVoaWNsZU1hbnVmYWN0dXJlchIQCgNyZWYYASAB",
            "KAlSA3JlZhISCgRuYW1lGAIgASgJUgRuYW1lIjsKE0RlY29kZWRWZWhpY2xl",
            "TW9kZWwSEAoDcmVmGAEgASgJUgNyZWYSEgoEbmFtZRgCIAEoCVIEbmFtZSJT",
            "ChdEZWNvZGVkVmVoaWNsZU1vZGVsWWVhchIQCgNyZWYYASABKAlSA3JlZhIS",
            "CgRuYW1lGAIgASgJUgRuYW1lEhIKBGZyb20YAyABKA1SBGZyb20ifgoURGVj",
            "b2RlZFZlaGljbGVFbmdpbmUSEAoDcmVmGAEgASgJUgNyZWYSEgoEbmFtZRgC",
            "IAEoCVIEbmFtZRIUCgVwb3dlchgDIAEoDVIFcG93ZXISFgoGdG9ycXVlGAQg",
            "ASgNUgZ0b3JxdWUSEgoEZnVlbBgFIAEoCVIEZnVlbCJ+ChFEZWNvZGVkVmVo",
            "aWNsZUVjdRIQCgNyZWYYASABKAlSA3JlZhISCgRuYW1lGAIgASgJUgRuYW1l",
            "Eh8KC3B1YmxpY19uYW1lGAMgASgJUgpwdWJsaWNOYW1lEiIKDG1hbnVmYWN0",
            "dXJlchgEIAEoCVIMbWFudWZhY3R1cmVyYgZwcm90bzM="));
      // The file has no dependencies and declares no enums at file level. There is one type entry
      // per message, in the order the messages appear in the descriptor. Each entry lists property
      // names in field order, so reordering either list would bind properties to the wrong fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Gui.V1.DecodedVehicle), global::Gui.V1.DecodedVehicle.Parser, new[]{ "Type", "Manufacturer", "Model", "ModelYear", "ModelYearEngine", "Engine", "Ecu" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Gui.V1.DecodedVehicleManufacturer), global::Gui.V1.DecodedVehicleManufacturer.Parser, new[]{ "Ref", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Gui.V1.DecodedVehicleModel), global::Gui.V1.DecodedVehicleModel.Parser, new[]{ "Ref", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Gui.V1.DecodedVehicleModelYear), global::Gui.V1.DecodedVehicleModelYear.Parser, new[]{ "Ref", "Name", "From" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Gui.V1.DecodedVehicleEngine), global::Gui.V1.DecodedVehicleEngine.Parser, new[]{ "Ref", "Name", "Power", "Torque", "Fuel" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Gui.V1.DecodedVehicleEcu), global::Gui.V1.DecodedVehicleEcu.Parser, new[]{ "Ref", "Name", "PublicName", "Manufacturer" }, null, null, null, null)
          }));
    }
    #endregion

  }

}

#endregion Designer generated code
