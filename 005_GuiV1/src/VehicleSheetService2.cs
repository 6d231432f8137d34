/*
 * Defines two Google.Protobuf message types for listing a vehicle sheet's files. The request
 * carries a sheet id, a file kind, a control unit type, a sort order, a uint limit and an after
 * string. The response carries a repeated list of VehicleSheetFile and a cursor string. Each type
 * reads and writes itself by wire tag: WriteTo and MergeFrom(CodedInputStream) hand off to the
 * buffer-based InternalWriteTo and InternalMergeFrom. Fields holding their default value (null,
 * zero or empty string) are skipped when writing, sizing, hashing and merging, so an unset field
 * and a default field look the same. Unrecognized tags are kept in _unknownFields and written back
 * out.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Gui.V1 {

  #region Messages

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class GetVehicleSheetFilesRequest : pb::IMessage<GetVehicleSheetFilesRequest>, pb::IBufferMessage {
    /// <summary>
    /// One shared parser for the type, whose factory produces empty instances for parsing into.
    /// </summary>
    private static readonly pb::MessageParser<GetVehicleSheetFilesRequest> _parser = new pb::MessageParser<GetVehicleSheetFilesRequest>(() => new GetVehicleSheetFilesRequest());
    /// <summary>
    /// Stays null until an unrecognized field is read or merged in; null means there is nothing
    /// extra to compare, hash or write.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GetVehicleSheetFilesRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 in the VehicleSheetService file's message list; the response below uses index 3,
      // so the order of messages in that descriptor must not change.
      get { return global::Gui.V1.VehicleSheetServiceReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetVehicleSheetFilesRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetVehicleSheetFilesRequest(GetVehicleSheetFilesRequest other) : this() {
      // The nested id message is cloned so the copy doesn't share it; the remaining fields are
      // enums, a uint and an immutable string, so plain assignment gives an independent copy.
      vehicleSheet_ = other.vehicleSheet_ != null ? other.vehicleSheet_.Clone() : null;
      kind_ = other.kind_;
      controlUnit_ = other.controlUnit_;
      sort_ = other.sort_;
      limit_ = other.limit_;
      after_ = other.after_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetVehicleSheetFilesRequest Clone() {
      return new GetVehicleSheetFilesRequest(this);
    }

    /// <summary>Field number for the "vehicle_sheet" field.</summary>
    public const int VehicleSheetFieldNumber = 1;
    /// <summary>
    /// Null means the field is absent, and nothing is written for it.
    /// </summary>
    private global::Gui.V1.VehicleSheetId vehicleSheet_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Gui.V1.VehicleSheetId VehicleSheet {
      get { return vehicleSheet_; }
      set {
        vehicleSheet_ = value;
      }
    }

    /// <summary>Field number for the "kind" field.</summary>
    public const int KindFieldNumber = 2;
    /// <summary>
    /// Enum value 0 is the default and is never put on the wire.
    /// </summary>
    private global::Gui.V1.FileKind kind_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Gui.V1.FileKind Kind {
      get { return kind_; }
      set {
        kind_ = value;
      }
    }

    /// <summary>Field number for the "control_unit" field.</summary>
    public const int ControlUnitFieldNumber = 3;
    private global::Gui.V1.ControlUnitType controlUnit_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Gui.V1.ControlUnitType ControlUnit {
      get { return controlUnit_; }
      set {
        controlUnit_ = value;
      }
    }

    /// <summary>Field number for the "sort" field.</summary>
    public const int SortFieldNumber = 4;
    private global::Gui.V1.FileSort sort_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Gui.V1.FileSort Sort {
      get { return sort_; }
      set {
        sort_ = value;
      }
    }

    /// <summary>Field number for the "limit" field.</summary>
    public const int LimitFieldNumber = 5;
    /// <summary>
    /// A limit of 0 can't be told apart from an unset limit, because zero is not serialized.
    /// </summary>
    private uint limit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Limit {
      get { return limit_; }
      set {
        limit_ = value;
      }
    }

    /// <summary>Field number for the "after" field.</summary>
    public const int AfterFieldNumber = 6;
    private string after_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string After {
      get { return after_; }
      set {
        // Null is rejected here; the empty string is the unset value instead.
        after_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GetVehicleSheetFilesRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GetVehicleSheetFilesRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two null ids as equal and one null id as unequal, without throwing.
      if (!object.Equals(VehicleSheet, other.VehicleSheet)) return false;
      if (Kind != other.Kind) return false;
      if (ControlUnit != other.ControlUnit) return false;
      if (Sort != other.Sort) return false;
      if (Limit != other.Limit) return false;
      if (After != other.After) return false;
      // Unknown fields take part in equality, so two messages with the same known fields but
      // different extra data are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Only non-default fields are mixed in with XOR, matching what Equals compares, so equal
      // messages get equal hashes.
      int hash = 1;
      if (vehicleSheet_ != null) hash ^= VehicleSheet.GetHashCode();
      if (Kind != 0) hash ^= Kind.GetHashCode();
      if (ControlUnit != 0) hash ^= ControlUnit.GetHashCode();
      if (Sort != 0) hash ^= Sort.GetHashCode();
      if (Limit != 0) hash ^= Limit.GetHashCode();
      if (After.Length != 0) hash ^= After.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage routes back into InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (vehicleSheet_ != null) {
        // A tag is the field number shifted left by 3, ORed with the wire type: 10 = 1<<3 | 2,
        // meaning field 1, length-delimited.
        output.WriteRawTag(10);
        output.WriteMessage(VehicleSheet);
      }
      if (Kind != 0) {
        // 16 = 2<<3 | 0: field 2 as a varint, which is how enums travel.
        output.WriteRawTag(16);
        // The enum goes out as its raw int value, whether or not the value is a named member.
        output.WriteEnum((int) Kind);
      }
      if (ControlUnit != 0) {
        output.WriteRawTag(24);
        output.WriteEnum((int) ControlUnit);
      }
      if (Sort != 0) {
        output.WriteRawTag(32);
        output.WriteEnum((int) Sort);
      }
      if (Limit != 0) {
        output.WriteRawTag(40);
        output.WriteUInt32(Limit);
      }
      if (After.Length != 0) {
        // 50 = 6<<3 | 2: field 6, length-delimited UTF-8 string.
        output.WriteRawTag(50);
        output.WriteString(After);
      }
      if (_unknownFields != null) {
        // Unknown fields are appended after the known ones, so data this type doesn't understand
        // survives a round trip.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (vehicleSheet_ != null) {
        // Each tag costs 1 byte because every tag value here is below 128. ComputeMessageSize
        // includes the nested message's length prefix.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(VehicleSheet);
      }
      if (Kind != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Kind);
      }
      if (ControlUnit != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ControlUnit);
      }
      if (Sort != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Sort);
      }
      if (Limit != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Limit);
      }
      if (After.Length != 0) {
        // The string size includes its length prefix as well as its UTF-8 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(After);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GetVehicleSheetFilesRequest other) {
      // Merging from null changes nothing.
      if (other == null) {
        return;
      }
      if (other.vehicleSheet_ != null) {
        // The nested id is created on demand and merged field by field, not replaced, so fields
        // set only on this side are kept.
        if (vehicleSheet_ == null) {
          VehicleSheet = new global::Gui.V1.VehicleSheetId();
        }
        VehicleSheet.MergeFrom(other.VehicleSheet);
      }
      // Only non-default values overwrite, so a merge can never reset a field to zero or empty.
      if (other.Kind != 0) {
        Kind = other.Kind;
      }
      if (other.ControlUnit != 0) {
        ControlUnit = other.ControlUnit;
      }
      if (other.Sort != 0) {
        Sort = other.Sort;
      }
      if (other.Limit != 0) {
        Limit = other.Limit;
      }
      if (other.After.Length != 0) {
        After = other.After;
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group; reading stops there and leaves the tag for the
      // enclosing reader.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed below goes to the unknown set. This includes a known field number
            // arriving with an unexpected wire type, such as 11 for field 1.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If field 1 appears more than once, each occurrence is merged into the same instance.
            if (vehicleSheet_ == null) {
              VehicleSheet = new global::Gui.V1.VehicleSheetId();
            }
            input.ReadMessage(VehicleSheet);
            break;
          }
          case 16: {
            // The number read is cast without a range check, so values with no named enum member
            // are kept as they are.
            Kind = (global::Gui.V1.FileKind) input.ReadEnum();
            break;
          }
          case 24: {
            ControlUnit = (global::Gui.V1.ControlUnitType) input.ReadEnum();
            break;
          }
          case 32: {
            Sort = (global::Gui.V1.FileSort) input.ReadEnum();
            break;
          }
          case 40: {
            Limit = input.ReadUInt32();
            break;
          }
          case 50: {
            // For scalar and string fields, a later occurrence replaces the earlier value.
            After = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class GetVehicleSheetFilesResponse : pb::IMessage<GetVehicleSheetFilesResponse>, pb::IBufferMessage {
    private static readonly pb::MessageParser<GetVehicleSheetFilesResponse> _parser = new pb::MessageParser<GetVehicleSheetFilesResponse>(() => new GetVehicleSheetFilesResponse());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GetVehicleSheetFilesResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Gui.V1.VehicleSheetServiceReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetVehicleSheetFilesResponse() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetVehicleSheetFilesResponse(GetVehicleSheetFilesResponse other) : this() {
      // The list is copied, so adding to or removing from the clone's Files doesn't affect the
      // original.
      files_ = other.files_.Clone();
      cursor_ = other.cursor_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetVehicleSheetFilesResponse Clone() {
      return new GetVehicleSheetFilesResponse(this);
    }

    /// <summary>Field number for the "files" field.</summary>
    public const int FilesFieldNumber = 1;
    /// <summary>
    /// Every element is read and written with tag 10 (field 1, length-delimited) and parsed by
    /// VehicleSheetFile.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::Gui.V1.VehicleSheetFile> _repeated_files_codec
        = pb::FieldCodec.ForMessage(10, global::Gui.V1.VehicleSheetFile.Parser);
    /// <summary>
    /// Readonly and never null, and Files has no setter, so callers fill or clear the list in
    /// place.
    /// </summary>
    private readonly pbc::RepeatedField<global::Gui.V1.VehicleSheetFile> files_ = new pbc::RepeatedField<global::Gui.V1.VehicleSheetFile>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Gui.V1.VehicleSheetFile> Files {
      get { return files_; }
    }

    /// <summary>Field number for the "cursor" field.</summary>
    public const int CursorFieldNumber = 2;
    private string cursor_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Cursor {
      get { return cursor_; }
      set {
        cursor_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GetVehicleSheetFilesResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GetVehicleSheetFilesResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // RepeatedField equality compares element by element, in order.
      if(!files_.Equals(other.files_)) return false;
      if (Cursor != other.Cursor) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // The list is hashed even when it is empty, unlike the scalar fields.
      hash ^= files_.GetHashCode();
      if (Cursor.Length != 0) hash ^= Cursor.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each element is written with its own tag 10; an empty list writes nothing.
      files_.WriteTo(ref output, _repeated_files_codec);
      if (Cursor.Length != 0) {
        // 18 = 2<<3 | 2: field 2, length-delimited string.
        output.WriteRawTag(18);
        output.WriteString(Cursor);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      size += files_.CalculateSize(_repeated_files_codec);
      if (Cursor.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Cursor);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GetVehicleSheetFilesResponse other) {
      if (other == null) {
        return;
      }
      // The lists are joined rather than replaced: merging 2 files into a message holding 3 leaves
      // 5.
      files_.Add(other.files_);
      if (other.Cursor.Length != 0) {
        Cursor = other.Cursor;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each occurrence of tag 10 appends one element, so elements keep the order they had
            // on the wire.
            files_.AddEntriesFrom(ref input, _repeated_files_codec);
            break;
          }
          case 18: {
            // A later cursor on the wire replaces an earlier one.
            Cursor = input.ReadString();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
