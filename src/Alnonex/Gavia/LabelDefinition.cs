using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Gavia
{
  /// <summary>
  /// Object which stores the definition of all labels used in an ontology. It is also possible to store all of the encoded
  /// labels which are the flat labels + the encodings.
  /// </summary>
  public class LabelDefinition
  {
    /// <summary>
    /// String used for encoding B begin labels
    /// </summary>
    public const string BeginPrefix = "B-";
    /// <summary>
    /// String used for encoding M middle labels
    /// </summary>
    public const string MiddlePrefix = "M-";
    /// <summary>
    /// String used for encoding I inner labels
    /// </summary>
    public const string InnerPrefix = "I-";
    /// <summary>
    /// String used for encoding E end labels
    /// </summary>
    public const string EndPrefix = "E-";
    /// <summary>
    /// String used for encoding W word labels
    /// </summary>
    public const string WordPrefix = "W-";
    /// <summary>
    /// The "O" string that is used as a default label for content that does not guess any other class.
    /// </summary>
    public const string OutsideLabel = "O";

    /// <summary>
    /// List to store the string flat labels.
    /// </summary>
    List<string> _flatLabels = null;
    /// <summary>
    /// List to store the encoded label names.
    /// </summary>
    List<string> _encodedLabels = null;

    /// <summary>
    /// Dictionary to be able to query for the flatlabel id based on a string.
    /// </summary>
    Dictionary<string, int> _flatLabelMap = null;
    /// <summary>
    /// Dictionary to be able to query for the encoded label id based on a string.
    /// </summary>
    Dictionary<string, int> _encodedLabelMap = null;
    /// <summary>
    /// The encoding used for this structure
    /// </summary>
    LabelEncoding _labelEncoding;

    /// <summary>
    /// Initializes a new instance of the <see cref="LabelDefinition"/> class.
    /// </summary>
    /// <param name="labelEncoding">The encoding of the labels. Different encodings mean a different size
    /// of the label storage and also that each flat label must be converted for certain encodings.</param>
    public LabelDefinition(LabelEncoding labelEncoding)
    {
      _flatLabelMap = new Dictionary<string, int>();
      _encodedLabelMap = new Dictionary<string, int>();

      _flatLabels = new List<string>();
      _encodedLabels = new List<string>();

      _labelEncoding = labelEncoding;

      // handle the first special case
      if (LabelEncoding.FlatEncoding != _labelEncoding)
      {
        // Every encoding but the flat one reserves ID 0 in both lists for the outside label. The
        // first added label therefore gets flat ID 1 and encoded ID 1, and DecodeLabelID relies on
        // this offset.
        string outsideLabel = OutsideLabel;

        _flatLabels.Add(outsideLabel);
        _flatLabelMap.Add(outsideLabel, 0);

        _encodedLabels.Add(outsideLabel);
        _encodedLabelMap.Add(outsideLabel, 0);
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LabelDefinition"/> class.
    /// </summary>
    /// <param name="inputStream">The input stream to load the label definition from.</param>
    public LabelDefinition(Stream inputStream)
      : this(LabelEncoding.FlatEncoding)
    {
      // This starts from the flat encoding with empty lists, so no outside label is preadded. The
      // stored encoding and lists then replace this state while loading.
      InternalLoad(inputStream);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LabelDefinition"/> class.
    /// </summary>
    /// <param name="binReader">The binary reader to load the label definition from.</param>
    public LabelDefinition(BinaryReader binReader)
      : this(LabelEncoding.FlatEncoding)
    {
      InternalLoad(binReader);
    }

    /// <summary>
    /// Encodes the given label (just the label name) and returns the encoded form.
    /// </summary>
    /// <param name="label">The label.</param>
    /// <param name="subtype">The subtype.</param>
    /// <returns>The encoded label.</returns>
    public string EncodeLabelName(string label, LabelSubType subtype)
    {
      // In the flat encoding the subtype is ignored and the name is returned unchanged.
      if(LabelEncoding.FlatEncoding == _labelEncoding)
      {
        return label;
      }

      // Only B-, M-, E- and W- are produced here. The I- prefix is accepted when decoding but
      // never created.
      switch (subtype)
      {
        case LabelSubType.Begin:
          return string.Format("{0}{1}", BeginPrefix, label);
        case LabelSubType.Middle:
          return string.Format("{0}{1}", MiddlePrefix, label);
        case LabelSubType.End:
          return string.Format("{0}{1}", EndPrefix, label);
        case LabelSubType.Default:
          return string.Format("{0}{1}", WordPrefix, label);
      }

      throw new ArgumentException("Invalid subtype specified.");
    }

    /// <summary>
    /// Decodes the given encoded label and returns the flat version.
    /// </summary>
    /// <param name="encodedLabel">The encoded label name, this is the label name with no ID. For example for a file locator an encoded input could be "B-file locator"</param>
    /// <param name="flatLabelname">The flat label.</param>
    /// <param name="subtype">Output subtype.</param>
    /// <returns>If the decoding process succeeded.</returns>
    public bool DecodeLabelName(string encodedLabel, out string flatLabelname, out LabelSubType subtype)
    {
      flatLabelname = string.Empty;
      subtype = LabelSubType.Default;

      // The outside label is accepted before any encoding check, so it decodes to Default in every
      // encoding, even when it is not in the flat label list.
      if (encodedLabel == OutsideLabel)
      {
        flatLabelname = encodedLabel;
        subtype = LabelSubType.Default;
        return true;
      }

      // A null input compares unequal to the outside label above and returns false here.
      if (null == encodedLabel)
      {
        return false;
      }

      // flat labels are stored without any prefix
      if (LabelEncoding.FlatEncoding == _labelEncoding)
      {
        if (_flatLabelMap.ContainsKey(encodedLabel))
        {
          flatLabelname = encodedLabel;
          return true;
        }

        return false;
      }

      // two characters + something
      if (encodedLabel.Length < 3)
      {
        return false;
      }

      // simple check, based on expected order of these should be ok
      if (encodedLabel.StartsWith(BeginPrefix))
      {
        // Every prefix is two characters, so Substring(2) yields the flat name; "B-file locator"
        // gives "file locator". The out name is reset to empty when that is not a known flat
        // label.
        flatLabelname = encodedLabel.Substring(2);
        if (_flatLabelMap.ContainsKey(flatLabelname))
        {
          subtype = LabelSubType.Begin;
          return true;
        }

        flatLabelname = string.Empty;
        return false;
      }
      else if (encodedLabel.StartsWith(MiddlePrefix) || encodedLabel.StartsWith(InnerPrefix))
      {
        // I- is read as an alias of M-, and both decode to Middle.
        flatLabelname = encodedLabel.Substring(2);
        if (_flatLabelMap.ContainsKey(flatLabelname))
        {
          subtype = LabelSubType.Middle;
          return true;
        }

        flatLabelname = string.Empty;
        return false;
      }
      else if (encodedLabel.StartsWith(EndPrefix))
      {              
        flatLabelname = encodedLabel.Substring(2);
        if (_flatLabelMap.ContainsKey(flatLabelname))
        {
          subtype = LabelSubType.End;
          return true;
        }

        flatLabelname = string.Empty;
        return false;
      }
      else if (encodedLabel.StartsWith(WordPrefix))
      {
        flatLabelname = encodedLabel.Substring(2);
        if (_flatLabelMap.ContainsKey(flatLabelname))
        {
          subtype = LabelSubType.Default;
          return true;
        }

        flatLabelname = string.Empty;
        return false;
      }

      return false;
    }

    /// <summary>
    /// Decodes the given encoded label and returns the flat version.
    /// </summary>
    /// <param name="encodedLabelID">The encoded label ID.</param>
    /// <param name="flatLabelName">The flat label name.</param>
    /// <param name="subtype">The subtype.</param>
    /// <returns>If the decoding process succeeded.</returns>
    public bool DecodeLabelID(int encodedLabelID, out string flatLabelName, out LabelSubType subtype)
    {
      flatLabelName = string.Empty;
      subtype = LabelSubType.Default;

      // Valid IDs start at 0 in the flat encoding but at 1 otherwise, because ID 0 is the outside
      // label, for which this method returns false.
      if (encodedLabelID < (LabelEncoding.FlatEncoding == _labelEncoding ? 0 : 1) || encodedLabelID >= _encodedLabels.Count)
      {
        return false;
      }

      if (LabelEncoding.FlatEncoding == _labelEncoding)
      {
        flatLabelName = _flatLabels[encodedLabelID];
        subtype = LabelSubType.Default;
        return true;
      }

      int flatLabelID = 0;

      // AddLabel appends B and M for each flat label after the outside label, so flat ID k owns
      // encoded IDs 2k-1 and 2k. Encoded ID 3 gives flat ID (3-1)/2+1 = 2, and remainder 0 means
      // Begin.
      if (LabelEncoding.BIOEncoding == _labelEncoding)
      {
        // r = 0 --> B
        // r = 1 --> M
        flatLabelID = (encodedLabelID - 1) / 2 + 1;

        switch ((encodedLabelID - 1) % 2)           
        {
          case 0:
            subtype = LabelSubType.Begin;
            break;
          case 1:
            subtype = LabelSubType.Middle;
            break;
        }
      }
      else if (LabelEncoding.BMEWOEncoding == _labelEncoding)
      {
        // r = 0 --> B
        // r = 1 --> M
        // r = 2 --> E
        // r = 3 --> W
        flatLabelID = (encodedLabelID - 1) / 4 + 1;

        // Each flat label owns four IDs in the order B, M, E, W. Encoded ID 6 gives flat ID
        // (6-1)/4+1 = 2, and remainder 1 means Middle.
        switch ((encodedLabelID - 1) % 4)
        {
          case 0:
            subtype = LabelSubType.Begin;
            break;
          case 1:
            subtype = LabelSubType.Middle;
            break;
          case 2:
            subtype = LabelSubType.End;
            break;
          case 3:
            subtype = LabelSubType.Default;
            break;
        }
      }

      flatLabelName = _flatLabels[flatLabelID];
      return true;
    }

    /// <summary>
    /// Adds a new label to the definition. Encoding is handled internally.
    /// </summary>
    /// <param name="newLabel">The new label.</param>
    public void AddLabel(string newLabel)
    {
      // compute which id this label will receive
      int flatLabelID = _flatLabels.Count;

      #region Argument Checks

      // 1. Check if it exists first, empty is not allowed
      if (string.IsNullOrWhiteSpace(newLabel))
      {
        // Blank or whitespace-only names throw ArgumentNullException as well, not only null.
        throw new ArgumentNullException("newLabel");
      }

      // Duplicates must be rejected here, because Dictionary.Add would otherwise throw after the
      // flat list was already extended.
      if (-1 != GetFlatLabelID(newLabel))
      {
        throw new ArgumentException("The specified label exists already.");
      }


      #endregion

      // this allows us to get a diffrent ID for the label which differes for various ways to encode it
      _flatLabels.Add(newLabel);
      // The flat ID equals the list position, which keeps the list and the map in step.
      _flatLabelMap.Add(newLabel, flatLabelID);

      if (LabelEncoding.FlatEncoding == _labelEncoding)
      {
        string labelName = newLabel;
        int encodedLabelID = _encodedLabels.Count;
        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);
      }
      else if (LabelEncoding.BIOEncoding == _labelEncoding)
      {
        // The order of the appended encoded labels defines their IDs and must match the arithmetic
        // in DecodeLabelID.
        string labelName = EncodeLabelName(newLabel, LabelSubType.Begin);
        int encodedLabelID = _encodedLabels.Count;
        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);

        labelName = EncodeLabelName(newLabel, LabelSubType.Middle);
        encodedLabelID = _encodedLabels.Count;
        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);
      }
      else if (LabelEncoding.BMEWOEncoding == _labelEncoding)
      {
        // Each label gets four consecutive IDs: B, M, E, then W.
        string labelName = EncodeLabelName(newLabel, LabelSubType.Begin);
        int encodedLabelID = _encodedLabels.Count;
        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);

        labelName = EncodeLabelName(newLabel, LabelSubType.Middle);
        encodedLabelID = _encodedLabels.Count;
        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);

        labelName = EncodeLabelName(newLabel, LabelSubType.End);
        encodedLabelID = _encodedLabels.Count;
        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);

        labelName = EncodeLabelName(newLabel, LabelSubType.Default);
        encodedLabelID = _encodedLabels.Count;
        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);
      }
    }

    /// <summary>
    /// Gets the flat label count.
    /// </summary>
    /// <returns>The flat label count.</returns>
    public int GetFlatLabelCount()
    {
      return _flatLabels.Count;
    }

    /// <summary>
    /// Gets the encoded label count.
    /// </summary>
    /// <returns>The encoded label count.</returns>
    public int GetEncodedLabelCount()
    {
      return _encodedLabels.Count;
    }

    /// <summary>
    /// Gets the flat label ID based on a label.
    /// </summary>
    /// <param name="label">The label.</param>
    /// <returns>The ID or -1 if not found.</returns>
    public int GetFlatLabelID(string label)
    {
      int labelID = 0;
      if (_flatLabelMap.TryGetValue(label, out labelID))
      {
        return labelID;
      }

      return -1;
    }

    /// <summary>
    /// Gets the encoded label ID based on a label as stored in the label list.
    /// </summary>
    /// <param name="encodedLabelName">Name of the encodedlabel.</param>
    /// <returns>
    /// The ID or -1 if not found.
    /// </returns>
    public int GetEncodedLabelID(string encodedLabelName)
    {
      int labelID = 0;
      if (_encodedLabelMap.TryGetValue(encodedLabelName, out labelID))
      {
        return labelID;
      }

      return -1;
    }
    
    /// <summary>
    /// Gets the encoded label ID based on a flatLabelName and a subtype.
    /// </summary>
    /// <param name="flatLabelName">Name of the flat label.</param>
    /// <param name="subType">Type of the subtype.</param>
    /// <returns>
    /// The ID or -1 if not found.
    /// </returns>
    public int GetEncodedLabelID(string flatLabelName, LabelSubType subType)
    {
      string encodedLabelName = EncodeLabelName(flatLabelName, subType);
      int labelID = 0;
      if (_encodedLabelMap.TryGetValue(encodedLabelName, out labelID))
      {
        return labelID;
      }

      return -1;
    }

    /// <summary>
    /// Gets the flat label based on an id
    /// </summary>
    /// <param name="labelID">Label ID</param>
    /// <returns>The flat defined label name.</returns>
    public string GetFlatLabel(int labelID)
    {
      if (labelID < 0 || labelID >= _flatLabels.Count)
      {
        throw new ArgumentOutOfRangeException("labelID");
      }

      return _flatLabels[labelID];
    }

    /// <summary>
    /// Gets the encoded label based on an id
    /// </summary>
    /// <param name="labelID">Label ID</param>
    /// <returns>The defined label name.</returns>
    public string GetEncodedLabel(int labelID)
    {
      if (labelID < 0 || labelID >= _encodedLabels.Count)
      {
        throw new ArgumentOutOfRangeException("labelID");
      }

      return _encodedLabels[labelID];
    }

    /// <summary>
    /// Saves this instance to the provided output stream.
    /// </summary>
    /// <param name="outputStream">The output stream.</param>
    public void Save(Stream outputStream)
    {
      using (NCBinaryWriter writer = new NCBinaryWriter(outputStream, Encoding.UTF8))
      {
        Save(writer);
      }
    }

    /// <summary>
    /// Saves this instance to the provided output stream.
    /// </summary>
    /// <param name="binWriter">The binary writer.</param>
    public void Save(BinaryWriter binWriter)
    {
      //
      // format:
      //  1. (int) Version
      //
      //  2. (int) Encoding
      //  3. (int) flatLabelCount
      //  4. (string[]) flatLabels
      //  5. (int) encodedLabelCount
      //  6. (string[]) encodedLabels
      //
      int version = 2;
      // InternalLoad accepts only versions 1 and 2. A format change therefore needs a new version
      // number and a matching load branch.
      binWriter.Write(version);

      binWriter.Write((int)_labelEncoding);

      int labelCount = _flatLabels.Count;
      binWriter.Write(labelCount);
      for (int i = 0; i < labelCount; ++i)
      {
        // BinaryWriter writes each string length-prefixed, the form BinaryReader.ReadString reads
        // back.
        binWriter.Write(_flatLabels[i]);
      }

      // The encoded list is written in full, including the outside label at ID 0 for non-flat
      // encodings, so loading restores the IDs without recomputing them.
      labelCount = _encodedLabels.Count;
      binWriter.Write(labelCount);
      for (int i = 0; i < labelCount; ++i)
      {
        binWriter.Write(_encodedLabels[i]);
      }
    }

    /// <summary>
    /// Loads the specified input stream.
    /// </summary>
    /// <param name="inputStream">The input stream.</param>
    void InternalLoad(Stream inputStream)
    {
      using (NCBinaryReader reader = new NCBinaryReader(inputStream, Encoding.UTF8))
      {
        InternalLoad(reader);
      }
    }

    /// <summary>
    /// Loads the specified label definition file from the binary struct.
    /// </summary>
    /// <param name="binReader">The bin reader.</param>
    void InternalLoad(BinaryReader binReader)
    {
      int version = binReader.ReadInt32();
      // Any version outside 1 to 2 throws before anything else is read.
      if (1 > version || 2 < version)
      {
        throw new InvalidDataException("The LabelDefinition was saved in a different version or the data was corrupted");
      }

      if (1 == version)
      {
        InternalLoadVersion1(binReader);
      }
      else
      {
        //
        // format:
        //  1. (int) Version
        //
        //  2. (int) Encoding
        //  3. (int) flatLabelCount
        //  4. (string[]) flatLabels
        //  5. (int) encodedLabelCount
        //  6. (string[]) encodedLabels
        //

        InternalLoadVersion2(binReader);
      }
    }

    void InternalLoadVersion1(BinaryReader binReader)
    {
      // This must be set before AddLabel, which branches on the encoding. Version 1 data holds
      // only flat labels, and passing them through AddLabel makes blank or duplicate names throw.
      _labelEncoding = LabelEncoding.FlatEncoding;

      int labelCount = binReader.ReadInt32();
      for (int i = 0; i < labelCount; ++i)
      {
        string label = binReader.ReadString();
        AddLabel(label);
      }
    }

    void InternalLoadVersion2(BinaryReader binReader)
    {
      //
      // format:
      //  1. (int) Version
      //
      //  2. (int) Encoding
      //  3. (int) flatLabelCount
      //  4. (string[]) flatLabels
      //  5. (int) encodedLabelCount
      //  6. (string[]) encodedLabels
      //

      _labelEncoding = (LabelEncoding)binReader.ReadInt32();

      // Labels are taken as stored, bypassing AddLabel, so IDs equal the stored order. A duplicate
      // name makes Dictionary.Add throw.
      int labelCount = binReader.ReadInt32();
      for (int i = 0; i < labelCount; ++i)
      {
        string labelName = binReader.ReadString();
        int flatLabelID = _flatLabels.Count;

        _flatLabels.Add(labelName);
        _flatLabelMap.Add(labelName, flatLabelID);
      }

      labelCount = binReader.ReadInt32();
      for (int i = 0; i < labelCount; ++i)
      {
        // Encoded IDs likewise follow the stored order, which DecodeLabelID's arithmetic depends
        // on.
        string labelName = binReader.ReadString();
        int encodedLabelID = _encodedLabels.Count;

        _encodedLabels.Add(labelName);
        _encodedLabelMap.Add(labelName, encodedLabelID);
      }

    }
  }
}
