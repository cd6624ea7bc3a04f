/*
 * Finds postal addresses and records each as a FullText content locator match with child matches
 * for title, names, street, ZIP, city and state. Extraction builds an in-memory fuzzy database
 * from address records that ImportGeneralAddressDatabase stored in the project database. It then
 * tries block-style detection for each paragraph and falls back to sentence-style detection. Both
 * modes anchor on ZIP code regular expressions, or in sentence mode on lone city names when ZIP is
 * optional, then confirm city, state, street and names against that database and, unless exact
 * addresses are requested, against project dictionaries. The owner setters must run before
 * importing or extracting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Alnonex.Gavia.DB;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Gavia.Matching;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Locator for addresses.
    /// </summary>
    public class AddressLocator : IContentLocatorMethod, IMethodStorage
    {
        #region Constructor

        /// <summary>
        /// Fields and templates are built first. ZIP code formats start empty and no template is
        /// applied, so no ZIP anchors are found until ApplyAddressTemplate, AddZipCodeFormat or
        /// Load fills the formats. Block and sentence detection start enabled and exact-address
        /// mode starts disabled.
        /// </summary>
        public AddressLocator()
        {
            CreateDefaultFields();
            CreateAddressTemplates();
            _zipCodeFormats = new ObservableCollection<ZIPCodeFormat>();
            _zipCodeFormatsReadOnly = new ReadOnlyObservableCollection<ZIPCodeFormat>(_zipCodeFormats);
            _generalAddressDB = null;

            _findExactAddresses = false;
            _findBlockStyleAddresses = true;
            _findSentenceStyleAddresses = true;
        }

        /// <summary>
        /// Builds the nine address fields in a fixed order, which AddressFields documents and
        /// Subfields exports. The private references taken below, and the same references taken
        /// again after loading, depend on positions 0 to 5 being title, first name, last name,
        /// Street1, Street2 and ZIP.
        /// </summary>
        private void CreateDefaultFields()
        {
            _fields = new List<AddressLocatorField>();

            _fields.Add(new AddressLocatorField(TitleFieldName, true, true, false, true));
            _fields.Add(new AddressLocatorField(FirstnameFieldName, true, true, false, true));
            _fields.Add(new AddressLocatorField(LastnameFieldName, true, true, false, true));
            _fields.Add(new AddressLocatorField(Street1FieldName, true, true, false, true));
            _fields.Add(new AddressLocatorField(Street2FieldName, true, true, false, true));

            _fields.Add(new AddressLocatorField(ZIPFieldName, true, true, true, true));
            _fields.Add(new AddressLocatorField(CityFieldName, true, false, true, false));
            _fields.Add(new AddressLocatorField(StateFieldName, true, true, false, true));
            _fields.Add(new AddressLocatorField(CountryFieldName, true, true, false, true));

            // Cached references let the detection code read IsFieldRequired and ExportField
            // without searching the list. City, State and Country have no cached reference and are
            // reached only through the list.
            _titleField = _fields[0];
            _firstNameField = _fields[1];
            _lastNameField = _fields[2];
            _street1Field = _fields[3];
            _street2Field = _fields[4];
            _zipField = _fields[5];

            // The read-only wrapper is created once over this list instance. Load clears and
            // refills the same list, so the wrapper returned by AddressFields stays current.
            _readOnlyFields = _fields.AsReadOnly();
        }

        /// <summary>
        /// Builds the selectable per-country presets that ApplyAddressTemplate copies into the
        /// active options. None of them is applied here.
        /// </summary>
        private void CreateAddressTemplates()
        {
            _addressTemplates = new List<AddressFormatTemplate>();

            _addressTemplates.Add(new AddressFormatTemplate("US", @"\d{5}")
            {
                ExpectStateName = true,
                StreetNumberPosition = StreetNumberPosition.LeftFromStreetName,
                ZIPCodePosition = ZIPCodePosition.RightFromCityName,
            });
            // Adds a second entry to the US preset's ZipCodeFormats: a pattern of five digits, a
            // hyphen and four digits. Both forms then become ZIP anchors once the preset is
            // applied.
            _addressTemplates.Last().ZipCodeFormats.Add(new ZIPCodeFormat()
            {
                RegExpression = @"\d{5}\-\d{4}",
            });
            _addressTemplates.Add(new AddressFormatTemplate("Canada", @"[A-Y]\d[A-Z]\d[A-Z]\d")
            {
                ExpectStateName = true,
                StreetNumberPosition = StreetNumberPosition.LeftFromStreetName,
                ZIPCodePosition = ZIPCodePosition.RightFromCityName,
            });
            _addressTemplates.Add(new AddressFormatTemplate("Germany", @"\d{5}")
            {
                ExpectStateName = false,
                StreetNumberPosition = StreetNumberPosition.RightFromStreetName,
                ZIPCodePosition = ZIPCodePosition.LeftFromCityName,
            });
            _addressTemplates.Add(new AddressFormatTemplate("Austria", @"\d{4}")
            {
                ExpectStateName = false,
                StreetNumberPosition = StreetNumberPosition.RightFromStreetName,
                ZIPCodePosition = ZIPCodePosition.LeftFromCityName,
            });
            _addressTemplates.Add(new AddressFormatTemplate("Switzerland", @"\d{4}")
            {
                ExpectStateName = false,
                StreetNumberPosition = StreetNumberPosition.RightFromStreetName,
                ZIPCodePosition = ZIPCodePosition.LeftFromCityName,
            });
        }

        #endregion

        #region IContentLocatorMethod Members

        /// <summary>
        /// Static twin of MethodName, readable without an instance. IsSnippetValid compares stored
        /// matches against the same string, and StoreAddressMatchResult stamps it on every match it
        /// creates.
        /// </summary>
        public static string LocatorMethodName
        {
            get { return _addressLocatorMethodName; }
        }

        public string MethodName
        {
            get { return _addressLocatorMethodName; }
        }

        public string DisplayName
        {
            get { return _addressLocatorDisplayName; }
        }

        /// <summary>
        /// Subfield names. StoreAddressMatchResult appends them to the content locator name to form
        /// match names of the form locator name, dot, subfield name.
        /// </summary>
        public const string TitleFieldName = "Title";
        public const string FirstnameFieldName = "Firstname";
        public const string LastnameFieldName = "Lastname";
        public const string Street1FieldName = "Street1";
        public const string Street2FieldName = "Street2";
        public const string ZIPFieldName = "ZIP";
        public const string CityFieldName = "City";
        public const string StateFieldName = "State";
        public const string CountryFieldName = "Country";
        
        /// <summary>
        /// Builds a new list on every call. It holds the names of fields whose ExportField is set,
        /// in field order, followed by FullText, which is always present.
        /// </summary>
        public List<string> Subfields
        {
            get
            {
                List<string> res = new List<string>();
                foreach (AddressLocatorField field in _fields)
                {
                    if (field.ExportField)
                    {
                        res.Add(field.Name);
                    }
                }
                res.Add(_fullTextFieldName);
                return res;
            }
        }

        /// <summary>
        /// Only null is rejected. Any other list is ignored, because the subfield set comes from
        /// the fields plus FullText.
        /// </summary>
        public void InitializeSubfields(IList<string> subfields)
        {
            if (subfields == null)
            {
                throw new ArgumentNullException();
            }
            // Not supported, the FullText subfield is always there and generated.
        }

        public bool SupportsSubfields
        {
            get { return true; }
        }

        public bool SupportsFieldGroups
        {
            get { return true; }
        }

        /// <summary>
        /// No subfield carries a field group: this returns false for every name, and
        /// GetSubfieldFieldGroup returns null.
        /// </summary>
        public bool SupportFieldGroupsInSubfield(string subfieldName)
        {
            return false;
        }

        public List<string> GetSubfieldFieldGroup(string subfieldName)
        {
            return null;
        }

        public bool SupportsTraining
        {
            get { return false; }
        }

        /// <summary>
        /// Only dictionary items can be referenced. A name counts as referenced when it equals any
        /// of the seven dictionary name properties.
        /// </summary>
        public bool IsProjectItemReferenced(ProjectItemType itemType, string itemName)
        {
            if (itemType == ProjectItemType.Dictionary)
            {
                if (TitleDictionary == itemName || FirstNameDictionary == itemName || LastNameDictionary == itemName
                        || CompanyNameDictionary == itemName || CompanyTermDictionary == itemName 
                        || StreetTermDictionary == itemName || StateNameDictionary == itemName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops after the first property, in the order checked below, that holds itemName. A
        /// dictionary assigned to several roles therefore needs one call per role. A cleared
        /// property becomes an empty string, which GetDictionaryDefinition treats as no dictionary.
        /// </summary>
        public void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName)
        {
            if (itemType == ProjectItemType.Dictionary)
            {
                if (TitleDictionary == itemName)
                {
                    TitleDictionary = String.Empty;
                    return;
                }
                if (FirstNameDictionary == itemName)
                {
                    FirstNameDictionary = String.Empty;
                    return;
                }
                if (LastNameDictionary == itemName)
                {
                    LastNameDictionary = String.Empty;
                    return;
                }
                if (CompanyNameDictionary == itemName)
                {
                    CompanyNameDictionary = String.Empty;
                    return;
                }
                if (CompanyTermDictionary == itemName)
                {
                    CompanyTermDictionary = String.Empty;
                    return;
                }
                if (StreetTermDictionary == itemName)
                {
                    StreetTermDictionary = String.Empty;
                    return;
                }
                if (StateNameDictionary == itemName)
                {
                    StateNameDictionary = String.Empty;
                    return;
                }
            }
        }

        /// <summary>
        /// Renames follow the same rule: the first property holding OldItemName takes NewItemName
        /// and the method returns. Item types other than dictionaries are ignored.
        /// </summary>
        public void AdjustReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation changeInformation)
        {
            if (itemType == ProjectItemType.Dictionary)
            {
                if (TitleDictionary == changeInformation.OldItemName)
                {
                    TitleDictionary = changeInformation.NewItemName;
                    return;
                }
                if (FirstNameDictionary == changeInformation.OldItemName)
                {
                    FirstNameDictionary = changeInformation.NewItemName;
                    return;
                }
                if (LastNameDictionary == changeInformation.OldItemName)
                {
                    LastNameDictionary = changeInformation.NewItemName;
                    return;
                }
                if (CompanyNameDictionary == changeInformation.OldItemName)
                {
                    CompanyNameDictionary = changeInformation.NewItemName;
                    return;
                }
                if (CompanyTermDictionary == changeInformation.OldItemName)
                {
                    CompanyTermDictionary = changeInformation.NewItemName;
                    return;
                }
                if (StreetTermDictionary == changeInformation.OldItemName)
                {
                    StreetTermDictionary = changeInformation.NewItemName;
                    return;
                }
                if (StateNameDictionary == changeInformation.OldItemName)
                {
                    StateNameDictionary = changeInformation.NewItemName;
                    return;
                }
            }
        }
    
        public ContentLocatorExtractionPhase ExtractionPhase
        {
            get { return ContentLocatorExtractionPhase.Phase3; }
        }

        /// <summary>
        /// Used only when no owner content locator is set. With an owner, the private
        /// AllowMatchOverlap property reads the owner's setting instead.
        /// </summary>
        public bool AllowMatchOverlapDefault
        {
            get
            {
                return false;   // Default for this method.
            }
        }

        #endregion

        #region Registration

        private static string _addressLocatorMethodName = "AddressLocator";
        private static string _addressLocatorDisplayName = "Address Locator";

        /// <summary>
        /// Registers the factory under the method name, so that MethodFactory can create instances
        /// by that name.
        /// </summary>
        public static void Register()
        {
            MethodFactory.RegisterContentLocatorFactory(
                _addressLocatorMethodName, _addressLocatorDisplayName, AddressLocatorMethodFactory);
        }

        public static IContentLocatorMethod AddressLocatorMethodFactory()
        {
            return new AddressLocator();
        }

        #endregion

        #region Field and option declaration

        /// <summary>
        /// Returns all AddressLocatorFields for this method, in a well known order:
        ///   Title, Firstname, Lastname, Street1, Street2, ZIP, City, State, Country.
        /// </summary>
        public ReadOnlyCollection<AddressLocatorField> AddressFields
        {
            get { return _readOnlyFields; }
        }

        /// <summary>
        /// When true, all address snippets must be exactly the same as the index content.
        /// When false, the method can identify addresses based on the general address index.
        /// </summary>
        public bool FindExactAddresses
        {
            get { return _findExactAddresses; }
            set { _findExactAddresses = value; }
        }

        /// <summary>
        /// When true, block-style addresses can be detected.
        /// </summary>
        public bool FindBlockStyleAddresses
        {
            get { return _findBlockStyleAddresses; }
            set { _findBlockStyleAddresses = value; }
        }

        /// <summary>
        /// When true, sentence-style addresses can be detected.
        /// </summary>
        public bool FindSentenceStyleAddresses
        {
            get { return _findSentenceStyleAddresses; }
            set { _findSentenceStyleAddresses = value; }
        }

        /// <summary>
        /// Currently applied template. Null if the template has not been applied entirely.
        /// </summary>
        public string AppliedTemplateName
        {
            get { return _appliedTemplateName; }
        }

        /// <summary>
        /// Observable collection of ZIP code formats.
        /// </summary>
        public ReadOnlyObservableCollection<ZIPCodeFormat> ZipCodeFormats
        {
            get { return _zipCodeFormatsReadOnly; }
        }

        /// <summary>
        /// Position of the ZIP code: either left from city name (e.g. US style addresses), 
        /// or right from city name (e.g. German style addresses).
        /// </summary>
        public ZIPCodePosition ZIPCodePosition
        {
            get { return _zipCodePosition; }
            set { _zipCodePosition = value; }
        }

        /// <summary>
        /// Position of the street number in relation of the street name.
        /// Either left from the street name (US) or right from (Germany) the street name.
        /// </summary>
        public StreetNumberPosition StreetNumberPosition
        {
            get { return _streetNumberPosition; }
            set { _streetNumberPosition = value; }
        }

        /// <summary>
        /// This flag specifies whether state name is part of addresses. It is typical for US addresses..
        /// </summary>
        public bool ExpectStateName
        {
            get { return _expectStateName; }
            set { _expectStateName = value; }
        }

        /// <summary>
        /// Name of the dictionary for titles.
        /// Returns null if none has been defined.
        /// </summary>
        public string TitleDictionary
        {
            get { return _titleDictionary; }
            set { _titleDictionary = value; }
        }

        /// <summary>
        /// Name of the dictionary for first names.
        /// Returns null if none has been defined.
        /// </summary>
        public string FirstNameDictionary
        {
            get { return _firstNameDictionary; }
            set { _firstNameDictionary = value; }
        }

        /// <summary>
        /// Name of the dictionary for last names.
        /// Returns null if none has been defined.
        /// </summary>
        public string LastNameDictionary
        {
            get { return _lastNameDictionary; }
            set { _lastNameDictionary = value; }
        }

        /// <summary>
        /// Name of the dictionary for company names.
        /// Returns null if none has been defined.
        /// </summary>
        public string CompanyNameDictionary
        {
            get { return _companyNameDictionary; }
            set { _companyNameDictionary = value; }
        }

        /// <summary>
        /// Name of the dictionary for company terms.
        /// Returns null if none has been defined.
        /// </summary>
        public string CompanyTermDictionary
        {
            get { return _companyTermDictionary; }
            set { _companyTermDictionary = value; }
        }

        /// <summary>
        /// Name of the dictionary for street terms.
        /// Returns null if none has been defined.
        /// </summary>
        public string StreetTermDictionary
        {
            get { return _streetTermDictionary; }
            set { _streetTermDictionary = value; }
        }

        /// <summary>
        /// Name of the dictionary for state names.
        /// Returns null if none has been defined.
        /// </summary>
        public string StateNameDictionary
        {
            get { return _stateNameDictionary; }
            set { _stateNameDictionary = value; }
        }

        /// <summary>
        /// List of all address profiles.
        /// </summary>
        public List<AddressFormatTemplate> AddressTemplates
        {
            get { return _addressTemplates; }
        }

        /// <summary>
        /// Prefix of every stored match name. It is null without an owner, in which case
        /// String.Format renders it as an empty string and the match names begin with a dot.
        /// </summary>
        internal string ContentLocatorName
        {
            get 
            {
                if (_ownerContentLocator != null)
                {
                    return _ownerContentLocator.Name; 
                }
                return null;
            }
        }

        /// <summary>
        /// The overlap settings stamped on each stored match follow the owner content locator when
        /// one is set, and fall back to the method defaults otherwise.
        /// </summary>
        private bool AllowMatchOverlap
        {
            get
            {
                if (_ownerContentLocator != null) 
                {
                    return _ownerContentLocator.AllowMatchOverlap;
                }
                return AllowMatchOverlapDefault;
            }
        }

        private MatchOverlapPriority MatchOverlapPriority
        {
            get
            {
                if (_ownerContentLocator != null)
                {
                    return _ownerContentLocator.MatchOverlapPriority;
                }
                return MatchOverlapPriority.Normal;
            }
        }

        /// <summary>
        /// Applies the given template options.
        /// </summary>
        public void ApplyAddressTemplate(AddressFormatTemplate template)
        {
            // A null template only clears the applied name. The current positions, state flag and
            // ZIP formats stay as they are.
            if (template == null)
            {
                _appliedTemplateName = null;
                return;
            }

            _appliedTemplateName = template.CountryName;
            _expectStateName = template.ExpectStateName;
            _streetNumberPosition = template.StreetNumberPosition;
            _zipCodePosition = template.ZIPCodePosition;
            // The template's formats are copied into new objects, so later edits to the active
            // formats leave the template untouched. Dictionaries and fields are not changed by
            // applying a template.
            _zipCodeFormats.Clear();
            foreach (ZIPCodeFormat format in template.ZipCodeFormats)
            {
                _zipCodeFormats.Add(new ZIPCodeFormat()
                {
                    RegExpression = format.RegExpression,
                    HasError = format.HasError
                });
            }
        }

        /// <summary>
        /// Returns a newly added ZIP code format.
        /// </summary>
        public ZIPCodeFormat AddZipCodeFormat(string regularExpression)
        {
            // The expression is stored as given, with no validation here. Formats with HasError
            // set are skipped when anchors are searched.
            ZIPCodeFormat format = new ZIPCodeFormat();
            format.RegExpression = regularExpression;
            _zipCodeFormats.Add(format);
            return format;
        }

        /// <summary>
        /// Removes a ZIP code format at the given index.
        /// </summary>
        public void RemoveZipCodeFormatAt(int index)
        {
            // Indices are zero-based into the active format list; anything outside 0 to Count
            // minus 1 throws before the list is touched.
            if (index < 0 || index >= _zipCodeFormats.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            _zipCodeFormats.RemoveAt(index);
        }

        /// <summary>
        /// Finds this locator's extraction method row by the owner content locator's Guid and
        /// deletes its address records. Returns 0 when that row does not exist, otherwise the count
        /// reported by DeleteAddressRecords.
        /// </summary>
        public int ClearGeneralAddressDatabase()
        {
            using (GaviaDBRepository repo = _ownerProject.Connection.Connect())
            {
                DBExtractionMethod extractionMethod = repo.SelectAsNoTracking<DBExtractionMethod>()
                    .Where(dmb => dmb.MethodGuid == _ownerContentLocator.Guid).FirstOrDefault();

                if (extractionMethod == null)
                {
                    return 0;
                }

                return DBZIPCityStreet.DeleteAddressRecords(repo, extractionMethod.ID);
            }
        }

        public DBImportResult ImportGeneralAddressDatabase(Stream textStream, GeneralDBAddressMapping dbMapping, 
            DBImportCallback callback)
        {
            // Arguments are checked before any database connection is opened. ZIP and city columns
            // are mandatory because ParseGeneralAddressLine reads them on every line. Every other
            // column index may be negative to mark that column as absent.
            if (dbMapping == null)
            {
                throw new ArgumentNullException("dbMapping");
            }
            if (textStream == null)
            {
                throw new ArgumentNullException("textStream");
            }
            if (dbMapping.ZIPColumnIndex < 0 || dbMapping.CityColumnIndex < 0)
            {
                throw new ArgumentException("ZIP and City columns are both required but not specifified.");
            }

            DBImportResult importResult = new DBImportResult();

            using (GaviaDBRepository repo = _ownerProject.Connection.Connect())
            {
                // Imported records are tied to the extraction method row of the owner content
                // locator. That row is inserted on the first import.
                int methodID = GetOrInsertDBMethodID(repo);

                StreamReader reader = null;

                try
                {
                    // With automatic detection, the reader takes the encoding from a byte order
                    // mark when one is present and uses UTF-8 otherwise. Without it, the mapping's
                    // encoding is always used.
                    if (dbMapping.AutomaticEncodingDetection)
                    {
                        reader = new StreamReader(textStream, detectEncodingFromByteOrderMarks: true);
                    }
                    else
                    {
                        reader = new StreamReader(textStream, dbMapping.InputFileEncoding);
                    }

                    if (dbMapping.HeaderLinesToSkip > 0)
                    {
                        SkipHeaderLines(reader, dbMapping.HeaderLinesToSkip);
                    }

                    // Holds the column count of the previous line and is passed back to presize
                    // the next split. It does not affect validation.
                    int columnCount = 0;
                    string nextline = reader.ReadLine();
                    // Line numbers are zero-based positions in the whole file, header lines
                    // included. For example, with two header lines the first data line is index 2,
                    // and that index is what InvalidLineIndices reports.
                    int lineIndex = dbMapping.HeaderLinesToSkip;
                    const int checkpointSize = 1000;

                    while (nextline != null)
                    {
                        DBZIPCityStreet dbRecord = ParseGeneralAddressLine(nextline, dbMapping, ref columnCount);

                        if (dbRecord != null)
                        {
                            dbRecord.DBExtractionMethodID = methodID;
                            repo.InsertNoSave(dbRecord);

                            importResult.ImportedRecords++;
                            // Every 1000 inserted records, the pending inserts are committed and
                            // the repository is reset, with change detection enabled only around
                            // the commit. A large file is therefore written in batches instead of
                            // in one final commit.
                            if (importResult.ImportedRecords % checkpointSize == 0)
                            {
                                repo.EnableChangeDetection();
                                repo.Commit();
                                repo.Reset();
                                repo.DisableChangeDetection();
                            }
                        }
                        else
                        {
                            importResult.InvalidTextlines++;
                            // Every invalid line is counted, but only the first 100 line indices
                            // are kept.
                            if (importResult.InvalidLineIndices.Count < 100)
                            {
                                importResult.InvalidLineIndices.Add(lineIndex);
                            }
                        }

                        lineIndex++;
                        // The callback runs after every 1000 lines read past the header, valid or
                        // not, and receives the imported and invalid counts so far. Returning true
                        // stops reading; the records inserted up to that point are still committed
                        // below.
                        if (callback != null && ((lineIndex - dbMapping.HeaderLinesToSkip) % checkpointSize) == 0)
                        {
                            if (callback(importResult.ImportedRecords, importResult.InvalidTextlines))
                            {
                                // Enough lines have been imported, exit the loop.
                                break;
                            }
                        }

                        nextline = reader.ReadLine();
                    }

                    // The final commit writes the records added after the last checkpoint, and
                    // also runs when the loop was stopped early by the callback.
                    repo.EnableChangeDetection();
                    repo.Commit();
                }
                finally
                {
                    if (reader != null)
                    {
                        // Closing the StreamReader also closes the caller's textStream, so that
                        // stream cannot be read again after the import.
                        reader.Close();
                        reader = null;
                    }
                }
            }

            // Always reload the DB so it has the new content.
            _generalAddressDB = null;
            // Rebuilding the cached fuzzy database lets extraction see the new records. The same
            // callback then reports load progress.
            LoadGeneralAddressDB(callback);

            importResult.Success = true;
            return importResult;
        }

        /// <summary>
        /// Builds the fuzzy database once per instance from all records of this locator's method
        /// row, and keeps it until an import drops it. The lock makes concurrent extractions share
        /// a single build: later callers find the database already set and return at once.
        /// </summary>
        void LoadGeneralAddressDB(DBImportCallback callback)
        {
            lock (this)
            {
                if (_generalAddressDB == null)
                {
                    // The same constructor value is passed to every Record created in
                    // CreateFuzzyRecordFromDBRecord. Fuzzy matching is switched on before any
                    // record is added.
                    _generalAddressDB = new FuzzyDatabase(7);
                    _generalAddressDB.SetFuzzyMatching(true);
                    using (GaviaDBRepository repo = _ownerProject.Connection.Connect())
                    {
                        int methodID = GetOrInsertDBMethodID(repo);
                        var dbRecords = repo.SelectAsNoTracking<DBZIPCityStreet>().Where(dbRecord => dbRecord.DBExtractionMethodID == methodID);
                        int counter = 0;
                        const int checkpointSize = 100;
                        foreach (DBZIPCityStreet dbRecord in dbRecords)
                        {
                            Record newRecord = CreateFuzzyRecordFromDBRecord(dbRecord);
                            _generalAddressDB.AddRecord(newRecord, dbRecord.ID);

                            counter++;
                            // Progress is reported every 100 loaded records as the loaded count
                            // and zero. The callback's return value is ignored here.
                            if (counter % checkpointSize == 0 && callback != null)
                            {
                                callback(counter, 0);
                            }
                        }
                    }
                    // Compress runs only after all records have been added.
                    _generalAddressDB.Compress();
                }
            }
        }

        /// <summary>
        /// Converts one stored record into fuzzy columns, splitting each non-empty value into
        /// normalized words; empty values add no column. It also raises the _dbHas flags, which
        /// later decide whether street, state and name lookups query the database at all.
        /// </summary>
        Record CreateFuzzyRecordFromDBRecord(DBZIPCityStreet dbRecord)
        {
            Record newRecord = new Record(7);
            if (!String.IsNullOrEmpty(dbRecord.ZIP))
            {
                newRecord.AddColumn(new RecordColumn(GENERAL_DB_ZIP_COLUMN, SplitAddressWords(dbRecord.ZIP)));
            }
            if (!String.IsNullOrEmpty(dbRecord.City))
            {
                newRecord.AddColumn(new RecordColumn(GENERAL_DB_CITY_COLUMN, SplitAddressWords(dbRecord.City)));
            }
            // A district that differs from the city is added as a second city column, so a
            // district name alone can satisfy a city query.
            if (String.IsNullOrEmpty(dbRecord.CityDistrict) == false && dbRecord.City != dbRecord.CityDistrict)
            {
                newRecord.AddColumn(new RecordColumn(GENERAL_DB_CITY_COLUMN, SplitAddressWords(dbRecord.CityDistrict)));
            }
            if (!String.IsNullOrEmpty(dbRecord.Street))
            {
                newRecord.AddColumn(new RecordColumn(GENERAL_DB_STREET_COLUMN, SplitAddressWords(dbRecord.Street)));
                // Once any loaded record has a street, street lookups against the database become
                // active for all candidates.
                _dbHasStreet = true;
            }
            if (!String.IsNullOrEmpty(dbRecord.State))
            {
                newRecord.AddColumn(new RecordColumn(GENERAL_DB_STATE_COLUMN, SplitAddressWords(dbRecord.State)));
                _dbHasState = true;
            }
            if (!String.IsNullOrEmpty(dbRecord.FirstName))
            {
                newRecord.AddColumn(new RecordColumn(GENERAL_DB_FIRSTNAME_COLUMN, SplitAddressWords(dbRecord.FirstName)));
                _dbHasFirstName = true;
            }
            if (!String.IsNullOrEmpty(dbRecord.LastName))
            {
                newRecord.AddColumn(new RecordColumn(GENERAL_DB_LASTNAME_COLUMN, SplitAddressWords(dbRecord.LastName)));
                _dbHasLastName = true;
            }
            return newRecord;
        }

        /// <summary>
        /// Example: "Haupt-Straße (Nord)" splits on the hyphen, the brackets and the space into
        /// Haupt, Straße and Nord. The filter then turns Straße into Str.
        /// </summary>
        IList<string> SplitAddressWords(string addressString)
        {
            string[] words = addressString.Split(_addressSplitChars, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = FilterAddressWord(words[i]);
            }
            return words.ToList();
        }

        /// <summary>
        /// The replacement also works inside words, so "Hauptstraße" becomes "Hauptstr".
        /// CreateQueryColumn applies the same filter to document words, so stored and searched text
        /// use the same spelling.
        /// </summary>
        string FilterAddressWord(string word)
        {
            // Normalize the different spellings of "Straße" to the abbreviation "Str".
            return word.Replace("Straße", "Str").Replace("straße", "str").Replace("strasse", "str").Replace("Strasse", "Str");
        }

        /// <summary>
        /// Returns the total number of records in the database.
        /// </summary>
        public int GetGeneralAddressRecordCount()
        {
            // A method id of 0 or less means no row exists for this locator, and the count stays
            // 0.
            using (GaviaDBRepository repo = _ownerProject.Connection.Connect())
            {
                int methodID;
                int count = 0;

                methodID = DBExtractionMethod.GetExtractionMethodID(repo, _ownerContentLocator.Guid);
                if (methodID > 0)
                {
                    count = DBZIPCityStreet.GetAddressRecordCount(repo, methodID);
                }
                return count;
            }
        }

        /// <summary>
        /// Splits one delimited line. Separators inside double quotes count as text, and the quote
        /// characters themselves are dropped. Example with a comma separator: a,"b,c",d gives a,
        /// then b,c, then d. A line ending in a separator, such as a, gives a and one empty column.
        /// An empty or null line gives an empty list.
        /// </summary>
        public static List<string> SplitCSVLine(string textLine, char[] separators, int expectedColumnCount)
        {
            List<string> res = new List<string>(expectedColumnCount);
            if (String.IsNullOrEmpty(textLine))
            {
                return res;
            }

            StringBuilder nextColumnText = new StringBuilder(60);
            bool quoted = false;
            bool separatorExpected = false;
            foreach (char nextChar in textLine.ToCharArray())
            {
                // A separator outside quotes closes the current column, even when that column is
                // empty, so two adjacent separators yield an empty column between them.
                if (separators.Contains(nextChar) && !quoted)
                {
                    res.Add(nextColumnText.ToString());
                    nextColumnText = new StringBuilder(60);
                    separatorExpected = true;
                }
                else
                {
                    separatorExpected = false;
                    if (nextChar == '"')
                    {
                        quoted = !quoted;
                    }
                    else
                    {
                        nextColumnText.Append(nextChar);
                    }
                }
            }
            // A trailing separator still yields a final empty column. Otherwise, only a non-empty
            // remainder is added.
            if (separatorExpected || nextColumnText.Length > 0)
            {
                res.Add(nextColumnText.ToString());
            }
            return res;
        }

        /// <summary>
        /// Turns one line into a record, or returns null when any configured column index lies
        /// beyond this line's columns; such a line is invalid as a whole. Optional columns are read
        /// only when their index is zero or greater. A district equal to the city is left unset.
        /// </summary>
        DBZIPCityStreet ParseGeneralAddressLine(string nextline, GeneralDBAddressMapping dbMapping, ref int columnCount)
        {
            DBZIPCityStreet newRecord = new DBZIPCityStreet();
            List<string> columns = SplitCSVLine(nextline, dbMapping.SeparationChars, columnCount);
            columnCount = columns.Count;

            // An empty line splits into no columns and is rejected here.
            if (columns.Count <= dbMapping.CityColumnIndex)
            {
                return null;
            }
            string city = columns[dbMapping.CityColumnIndex];
            newRecord.City = city;

            if (columns.Count <= dbMapping.ZIPColumnIndex)
            {
                return null;
            }
            newRecord.ZIP = columns[dbMapping.ZIPColumnIndex];

            if (dbMapping.DistrictColumnIndex >= 0)
            {
                if (columns.Count <= dbMapping.DistrictColumnIndex)
                {
                    return null;
                }
                string cityDistrict = columns[dbMapping.DistrictColumnIndex];
                if (cityDistrict != city)
                {
                    newRecord.CityDistrict = cityDistrict;
                }
            }

            if (dbMapping.StreetColumnIndex >= 0)
            {
                if (columns.Count <= dbMapping.StreetColumnIndex)
                {
                    return null;
                }
                newRecord.Street = columns[dbMapping.StreetColumnIndex];
            }

            if (dbMapping.StateColumnIndex >= 0)
            {
                if (columns.Count <= dbMapping.StateColumnIndex)
                {
                    return null;
                }
                newRecord.State = columns[dbMapping.StateColumnIndex];
            }

            if (dbMapping.FirstNameColumnIndex >= 0)
            {
                if (columns.Count <= dbMapping.FirstNameColumnIndex)
                {
                    return null;
                }
                newRecord.FirstName = columns[dbMapping.FirstNameColumnIndex];
            }

            if (dbMapping.LastNameColumnIndex >= 0)
            {
                if (columns.Count <= dbMapping.LastNameColumnIndex)
                {
                    return null;
                }
                newRecord.LastName = columns[dbMapping.LastNameColumnIndex];
            }

            return newRecord;
        }

        /// <summary>
        /// Looks up the method row by the owner content locator's Guid. On first use it inserts a
        /// new row filled from the owner document type and locator, so all owner references must be
        /// set.
        /// </summary>
        int GetOrInsertDBMethodID(GaviaDBRepository dbRepo)
        {
            DBExtractionMethod method = dbRepo.SelectAsNoTracking<DBExtractionMethod>().Where(
                dmb => dmb.MethodGuid == _ownerContentLocator.Guid).FirstOrDefault();
            if (method == null)
            {
                method = new DBExtractionMethod();
                method.DocTypeID = _ownerDocumentType.DocTypeID;
                method.MethodGuid = _ownerContentLocator.Guid;
                method.MethodName = MethodName;
                method.Name = _ownerContentLocator.Name;
                dbRepo.Insert(method);
            }
            return method.ID;
        }
        
        /// <summary>
        /// Reads and discards lines. Reading past the end of the stream returns null and raises no
        /// error.
        /// </summary>
        void SkipHeaderLines(StreamReader reader, int linesToSkip)
        {
            while (linesToSkip-- > 0)
            {
                reader.ReadLine();
            }
        }

        #endregion
    
        #region Processing

        /// <summary>
        /// Extraction entry point. It makes sure the fuzzy database is built, then processes only
        /// the pages that PageLimitHelper allows for the owner locator.
        /// </summary>
        void InternalExtract(Document document)
        {
            LoadGeneralAddressDB(null);
            foreach (Page page in document.Pages)
            {
                if (!PageLimitHelper.CanUsePage(_ownerContentLocator, page, document))
                {
                    continue;
                }
                InternalExtract(page);
            }
        }

        /// <summary>
        /// Block-style detection is tried first for each paragraph. Sentence-style detection runs
        /// only when block detection stored nothing for that paragraph.
        /// </summary>
        void InternalExtract(Page page)
        {
            for (int i = 0; i < page.Paragraphs.Count; i++)
            {
                Paragraph paragraph = page.Paragraphs[i];

                bool success = false;
                if (_findBlockStyleAddresses && IsPossibleBlockAddress(paragraph))
                {
                    success = FindBlockAddress(paragraph);
                }
                if (!success && _findSentenceStyleAddresses && IsPossibleSentenceAddress(paragraph))
                {
                    FindSentenceAddress(paragraph);
                }
            }
        }

        /// <summary>
        /// Sentence pipeline. ZIP anchors survive only when city words, and a state if one is
        /// expected, are confirmed beside them. When ZIP is optional, lone city names among unused
        /// words become extra anchors. The street search and then the name search filter the list,
        /// and every surviving candidate is stored. Each stage returns a new list, so a dropped
        /// candidate never reaches storage.
        /// </summary>
        void FindSentenceAddress(Paragraph paragraph)
        {
            List<AddressCandidate> candidates = FindZIPCodeAnchors(paragraph);
            candidates = ExpandToCityStateInSentenceMode(candidates);
            if (!_zipField.IsFieldRequired)
            {
                candidates = FindCitynameAnchors(paragraph, candidates);
            }
            candidates = FindStreetInSentenceMode(candidates);
            candidates = FindNameInSentenceMode(candidates);

            foreach (AddressCandidate candidate in candidates)
            {
                StoreAddressMatchResult(candidate);
            }
        }

        /// <summary>
        /// Returns the index of a candidate to discard at the first word two candidates share, or
        /// -1 when no word is shared. The candidate with fewer subfields is returned; with equal
        /// counts, the one that claimed the word first is chosen. A word repeated within one
        /// candidate is ignored.
        /// </summary>
        int FilterOverlappingAddressCandidates(List<AddressCandidate> candidates)
        {
            Dictionary<Word, AddressCandidate> usedWords = new Dictionary<Word, AddressCandidate>();
            for (int i = 0; i < candidates.Count; i++)
            {
                AddressCandidate candidateToCheck = candidates[i];
                for (int j = 0; j < candidateToCheck.Subfields.Count; j++)
                {
                    foreach (Word wordToCheck in candidateToCheck.Subfields[j].Words)
                    {
                        if (usedWords.ContainsKey(wordToCheck))
                        {
                            AddressCandidate otherCandidate = usedWords[wordToCheck];
                            if (otherCandidate == candidateToCheck)
                            {
                                continue;
                            }
                            if (otherCandidate.Subfields.Count > candidateToCheck.Subfields.Count)
                            {
                                return candidates.IndexOf(candidateToCheck);
                            }
                            else
                            {
                                return candidates.IndexOf(otherCandidate);
                            }
                        }
                        else
                        {
                            usedWords.Add(wordToCheck, candidateToCheck);
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds city names without zip code. Words already used by other candidates are skipped.
        /// </summary>
        List<AddressCandidate> FindCitynameAnchors(Paragraph paragraph, List<AddressCandidate> candidates)
        {
            // Positions are the sentence offset plus the word offset, giving a paragraph-wide
            // index used to skip words that ZIP anchors already claimed.
            HashSet<int> usedWordIndices = new HashSet<int>();
            foreach (AddressCandidate candidate in candidates)
            {
                foreach (SubfieldMatch match in candidate.Subfields)
                {
                    foreach (Word word in match.Words)
                    {
                        int index = word.OwnerSentence.SentenceOffset + word.WordOffset;
                        usedWordIndices.Add(index);
                    }
                }
            }

            foreach (Sentence sentence in paragraph.Sentences)
            {
                // Non-letter words are replaced by the stop word, so query positions stay equal to
                // positions in sentence.Words.
                List<string> words = new List<string>(sentence.Words.Count);
                foreach (Word word in sentence.Words)
                {
                    if (word.TextType == TextType.Letters)
                    {
                        words.Add(word.Text);
                    }
                    else
                    {
                        words.Add(_stopWord);
                    }
                }

                QueryRecord query = new QueryRecord();
                QueryColumn column = new QueryColumn(GENERAL_DB_CITY_COLUMN, words);
                query.AddColumn(column);
                column.SearchExact = true;
                column.MinimumMatchedWordCount = 1;

                // Each unused letter word is tried as the start position of an exact city match.
                // Every hit creates its own candidate holding only that starting word, with the
                // best result's similarity as its confidence.
                for (int i = 0; i < words.Count; i++)
                {
                    if (words[i] == _stopWord)
                    {
                        continue;
                    }
                    Word word = sentence.Words[i];
                    int index = word.OwnerSentence.SentenceOffset + word.WordOffset;
                    if (usedWordIndices.Contains(index))
                    {
                        continue;
                    }
                    column.StartWordIndex = i;
                    RecordSearchResult result = _generalAddressDB.MatchRecord(query);
                    if (result.ResultItems.Count > 0)
                    {
                        // The candidate's line snippet is taken from the city word, because the
                        // candidate has no ZIP word.
                        AddressCandidate newCandidate = new AddressCandidate(sentence.OwnerParagraph);
                        SubfieldMatch match = new SubfieldMatch(CityFieldName, new List<Word> { word },
                            result.ResultItems[0].Similarity);
                        newCandidate.CityFieldIndex = newCandidate.Subfields.Count;
                        newCandidate.Subfields.Add(match);
                        newCandidate.ZIPCitySnippet = word.OwnerTextSnippet;
                        candidates.Add(newCandidate);
                    }
                }
            }

            return candidates;
        }

        List<AddressCandidate> ExpandToCityStateInSentenceMode(List<AddressCandidate> candidates)
        {
            List<AddressCandidate> matchedCandidates = new List<AddressCandidate>();
            foreach (AddressCandidate candidate in candidates)
            {
                if (ExpandToCityStateInSentenceMode(candidate))
                {
                    matchedCandidates.Add(candidate);
                }
            }
            return matchedCandidates;
        }

        /// <summary>
        /// Collects the words on the city side of the ZIP and lets FindStateWords move state words
        /// out of them into a State subfield. It then narrows the rest to a database-confirmed city
        /// and accepts only when ZIP, city and state together match a record. MatchCityStateWords
        /// may trim surplus city words before they become the City subfield.
        /// </summary>
        bool ExpandToCityStateInSentenceMode(AddressCandidate candidate)
        {
            // ZipFieldIndex is always set here, because these candidates come from
            // FindZIPCodeAnchors.
            List<Word> usedCityWords = GetCityWordsSentenceMode(candidate.Subfields[candidate.ZipFieldIndex].Words);

            if (usedCityWords.Count == 0)
            {
                return false;
            }

            List<Word> usedStateWords = null;
            // The state is searched only when the options expect one, and that search may shorten
            // usedCityWords.
            if (_expectStateName)
            {
                usedStateWords = FindStateWords(usedCityWords, candidate);
            }

            // A failed narrowing rejects the candidate, even when a State subfield was already
            // added to it.
            if (!FindCityWordsFromDB(usedCityWords))
            {
                return false;
            }

            double similarity = MatchCityStateWords(candidate.Subfields[candidate.ZipFieldIndex].Words,
                usedCityWords, usedStateWords, true);
            if (similarity > 0)
            {
                // The City subfield's confidence is the combined ZIP, city and state similarity.
                SubfieldMatch match = new SubfieldMatch(CityFieldName, usedCityWords, similarity);
                candidate.CityFieldIndex = candidate.Subfields.Count;
                candidate.Subfields.Add(match);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Narrows cityWords in place to the span that matches a city in the fuzzy database, and
        /// returns whether any words remain. The search direction depends on the ZIP position: a
        /// city after the ZIP is searched from the front, a city before it from the back.
        /// </summary>
        bool FindCityWordsFromDB(List<Word> cityWords)
        {
            if (cityWords == null || cityWords.Count == 0)
            {
                return false;
            }

            // Limit the number of searches so we do not eat all the CPU.
            int tries = 0;

            QueryRecord query = new QueryRecord();
            
            // For each query word, wordMapping receives the index of the last cityWords entry it
            // came from. Query words can differ from cityWords because tokens other than letters
            // and digits are left out and touching words can be merged.
            List<int> wordMapping = new List<int>();
            QueryColumn cityColumn = CreateQueryColumn(GENERAL_DB_CITY_COLUMN, cityWords, false, wordMapping);
            if (cityColumn == null)
            {
                // No preprocessed words to match.
                return false;
            }
            cityColumn.MinimumMatchedWordCount = 1;
            cityColumn.EnforceFuzzyMatch = true;
            query.AddColumn(cityColumn);
            query.CreateColumnMatchingDetails = true;

            int cityWordStart = -1;
            int cityWordEnd = -1;

            if (_zipCodePosition == ZIPCodePosition.LeftFromCityName)
            {
                for (int i = 0; i < cityColumn.Words.Count; i++)
                {
                    // tries is raised before each search, and the loop stops once it passes 5, so
                    // at most six start positions are queried per call.
                    if (tries++ > 5)
                    {
                        break;
                    }
                    cityColumn.StartWordIndex = i;
                    RecordSearchResult res = _generalAddressDB.MatchRecord(query);
                    if (res.ResultItems.Count > 0)
                    {
                        ColumnSearchResultItem cityColumnResult = res.ResultItems[0].ColumnResults.FirstOrDefault(
                            col => col.ColumnIndex == GENERAL_DB_CITY_COLUMN);
                        if (cityColumnResult != null)
                        {
                            // Query positions are mapped back to cityWords. The span starts just
                            // after the original word of the previous query word and ends after
                            // the original word of the last matched one. Example: cityWords A,
                            // blank, B, blank, C give query A, B, C with mapping 0, 2, 4. A
                            // two-word match from position 1 gives start 0+1=1 and end 4+1=5; the
                            // leading blank is removed later, leaving B, blank, C.
                            cityWordStart = i;
                            if (cityWordStart > 0)
                            {
                                cityWordStart = wordMapping[cityWordStart-1] + 1;
                            }
                            int matchedWordCount = cityColumnResult.MatchedWordCount;
                            // If the mapped end is out of range, the search stops with no end set.
                            // The trimming below then removes every word, and the result is false.
                            if ((i + matchedWordCount <= 0) || (i + matchedWordCount - 1 >= wordMapping.Count))
                            {
                                break;
                            }
                            cityWordEnd = wordMapping[i + matchedWordCount - 1] + 1;
                            break;
                        }
                    }
                }
            }
            else
            {
                bool foundOne = false;
                // Searching from the back, every hit overwrites the span, so the last accepted
                // hit, the one furthest left, wins.
                for (int i = cityColumn.Words.Count - 1; i >= 0; i--)
                {
                    if (tries++ > 5)
                    {
                        break;
                    }
                    cityColumn.StartWordIndex = i;
                    RecordSearchResult res = _generalAddressDB.MatchRecord(query);
                    if (res.ResultItems.Count > 0)
                    {
                        ColumnSearchResultItem cityColumnResult = res.ResultItems[0].ColumnResults.FirstOrDefault(
                            col => col.ColumnIndex == GENERAL_DB_CITY_COLUMN);
                        if (cityColumnResult != null)
                        {
                            cityWordStart = i;
                            if (cityWordStart > 0)
                            {
                                cityWordStart = wordMapping[cityWordStart - 1] + 1;
                            }
                            int matchedWordCount = cityColumnResult.MatchedWordCount;
                            if (i + matchedWordCount > 0 && i + matchedWordCount - 1 < wordMapping.Count)
                            {
                                cityWordEnd = wordMapping[i + matchedWordCount - 1] + 1;
                            }
                            foundOne = true;
                        }
                    }
                    // After the first hit, the required match length grows by one on every later
                    // start position. A span that reaches further left must therefore cover more
                    // words than the earlier ones.
                    if (foundOne)
                    {
                        // Require more words for further matches.
                        cityColumn.MinimumMatchedWordCount += 1;
                    }
                }
            }

            // Words outside the span from start to end are removed from the back, so the indices
            // still to be checked stay valid.
            if (cityWordStart >= 0)
            {
                for (int i = cityWords.Count - 1; i >= 0; i--)
                {
                    if (i < cityWordStart || i >= cityWordEnd)
                    {
                        cityWords.RemoveAt(i);
                    }
                }
                // The mapped start can land on a blank between query words; such blanks are
                // stripped here.
                while (cityWords.Count > 0)
                {
                    // Always remove a leading blank separator from the words.
                    if (cityWords[0].TextType == TextType.WhiteSpace)
                    {
                        cityWords.RemoveAt(0);
                        continue;
                    }
                    break;
                }
                return cityWords.Count > 0;
            }

            return false;          
        }

        /// <summary>
        /// Takes words on the city side of the ZIP within the ZIP's sentence, skipping a non-letter
        /// token directly beside the ZIP. After the ZIP, collection stops at a comma or full stop
        /// once something is collected and keeps at most six words. Before the ZIP, it keeps up to
        /// eight words with no punctuation stop.
        /// </summary>
        List<Word> GetCityWordsSentenceMode(List<Word> zipWords)
        {   
            Word lastWord;
            List<Word> wordCollection = new List<Word>();
            if (this._zipCodePosition == ZIPCodePosition.LeftFromCityName)
            {
                lastWord = zipWords.Last();
                Sentence ownerSentence = lastWord.OwnerSentence;
                int indexOfLastWord = ownerSentence.Words.IndexOf(lastWord);
                for (int i = indexOfLastWord + 1; i < ownerSentence.Words.Count; i++)
                {
                    Word word = ownerSentence.Words[i];

                    // The item directly next to the zip code is only taken if it is a word.
                    if (i == indexOfLastWord+1 && word.TextType != TextType.Letters)
                    {
                        continue;
                    }

                    // The sequence must end if the separator "," appears.
                    if (wordCollection.Count > 0 && (word.Text == "," || word.Text == "."))
                    {
                        break;
                    }

                    wordCollection.Add(word);
                    if (wordCollection.Count > 5)
                    {
                        break;
                    }
                }
            }
            else
            {
                lastWord = zipWords.First();
                Sentence ownerSentence = lastWord.OwnerSentence;
                int indexOfLastWord = ownerSentence.Words.IndexOf(lastWord);
                for (int i = indexOfLastWord - 1; i >= 0; i--)
                {
                    Word word = ownerSentence.Words[i];

                    // The item directly next to the zip code is only taken if it is a word.
                    if (i == indexOfLastWord - 1 && word.TextType != TextType.Letters)
                    {
                        continue;
                    }

                    wordCollection.Insert(0, word);
                    if (wordCollection.Count > 7)
                    {
                        break;
                    }
                }
            }

            return wordCollection;
        }

        /// <summary>
        /// Keeps candidates for which a name is found to the left of the address, and marks that
        /// candidate's words as used so later candidates cannot take them. A candidate without a
        /// name survives only when neither first nor last name is required.
        /// </summary>
        List<AddressCandidate> FindNameInSentenceMode(List<AddressCandidate> candidates)
        {
            List<AddressCandidate> matchedCandidates = new List<AddressCandidate>();

            HashSet<Word> usedWords = GetUsedWords(candidates);

            foreach (AddressCandidate rangeResult in candidates)
            {
                if (FindLeftSideNameInSentence(rangeResult, usedWords))
                {
                    matchedCandidates.Add(rangeResult);
                    foreach (SubfieldMatch subField in rangeResult.Subfields)
                    {
                        foreach (Word word in subField.Words)
                        {
                            usedWords.Add(word);
                        }
                    }
                    continue;
                }

                if (!this._firstNameField.IsFieldRequired
                    && !this._lastNameField.IsFieldRequired)
                {
                    matchedCandidates.Add(rangeResult);
                }
            }

            return matchedCandidates;
        }

        /// <summary>
        /// The name is searched among the words left of the leftmost word across all of the
        /// candidate's subfields. The database is tried when it holds any names, and the
        /// dictionaries next unless exact addresses are required. The database step removes matched
        /// last-name words from the list, so the dictionary step sees only the rest.
        /// </summary>
        bool FindLeftSideNameInSentence(AddressCandidate candidate, HashSet<Word> usedWords)
        {
            Word first = null;
            
            // Search for the left most word
            int leftMostOffset = Int32.MaxValue;
            foreach (SubfieldMatch subfieldMatch in candidate.Subfields)
            {
                Word wordToCheck = subfieldMatch.Words.First();
                int offsetToCheck = wordToCheck.WordOffset + wordToCheck.OwnerSentence.SentenceOffset;
                if (leftMostOffset > offsetToCheck)
                {
                    leftMostOffset = offsetToCheck;
                    first = wordToCheck;
                }
            }

            if (first == null)
            {
                return false;
            }

            List<Word> raw_nameWords_backward = GetLeftSideWords(first, usedWords);

            if (raw_nameWords_backward.Count == 0)
            {
                return false;
            }

            if (_dbHasFirstName || _dbHasLastName)
            {
                // Database names are tried only when the loaded records contained first or last
                // names.
                if (MatchStreetCity_NamesWords(candidate, raw_nameWords_backward))
                {
                    return true;
                }
            }

            if (!_findExactAddresses && FindNameFromDictionary(candidate, raw_nameWords_backward))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries the street to the left of the anchor first, then to its right. Each found street
        /// claims its candidate's words, so later candidates skip them. A candidate without a
        /// street is kept only when Street1 is not required.
        /// </summary>
        List<AddressCandidate> FindStreetInSentenceMode(List<AddressCandidate> candidates)
        {
            List<AddressCandidate> matchedCandidates = new List<AddressCandidate>();
            HashSet<Word> usedWords = GetUsedWords(candidates);

            foreach (AddressCandidate rangeResult in candidates)
            {
                if (FindLeftSideStreetName(rangeResult, usedWords))
                {
                    matchedCandidates.Add(rangeResult);
                    foreach (SubfieldMatch subField in rangeResult.Subfields)
                    {
                        foreach (Word word in subField.Words)
                        {
                            usedWords.Add(word);
                        }
                    }
                    continue;
                }

                if (FindRightSideStreetName(rangeResult, usedWords))
                {
                    matchedCandidates.Add(rangeResult);
                    foreach (SubfieldMatch subField in rangeResult.Subfields)
                    {
                        foreach (Word word in subField.Words)
                        {
                            usedWords.Add(word);
                        }
                    }
                    continue;
                }

                if (!this._street1Field.IsFieldRequired)
                {
                    matchedCandidates.Add(rangeResult);
                }
            }

            return matchedCandidates;
        }

        /// <summary>
        /// Collects every word of every subfield of all candidates.
        /// </summary>
        private static HashSet<Word> GetUsedWords(List<AddressCandidate> candidates)
        {
            HashSet<Word> usedWords = new HashSet<Word>();
            foreach (AddressCandidate candidate in candidates)
            {
                foreach (SubfieldMatch subfieldMatch in candidate.Subfields)
                {
                    foreach (Word word in subfieldMatch.Words)
                    {
                        usedWords.Add(word);
                    }
                }
            }
            return usedWords;
        }

        /// <summary>
        /// Finds the street among the words left of the leftmost ZIP or city word. The database is
        /// tried first when it holds streets, then the street term dictionary unless exact
        /// addresses are required. Returns false when the candidate has neither ZIP nor city, or
        /// when nothing lies to the left.
        /// </summary>
        private bool FindLeftSideStreetName(AddressCandidate candidate, HashSet<Word> usedWords)
        {
            Word firstZIP = null;
            Word firstCity = null;
            List<Word> rawZIPWords = null;
            List<Word> rawCityWords = null;
            List<Word> rawStateWords = null;

            if (candidate.ZipFieldIndex >= 0)
            {
                firstZIP = candidate.Subfields[candidate.ZipFieldIndex].Words.First();
                rawZIPWords = candidate.Subfields[candidate.ZipFieldIndex].Words;
            }
            if (candidate.CityFieldIndex >= 0)
            {
                firstCity = candidate.Subfields[candidate.CityFieldIndex].Words.First();
                rawCityWords = candidate.Subfields[candidate.CityFieldIndex].Words;

                // The anchor is whichever of the first ZIP word and first city word has the
                // smaller WordOffset. When only one of them exists, that one is used.
                if (firstZIP == null)
                {
                    firstZIP = firstCity;
                }
                else if (firstCity.WordOffset < firstZIP.WordOffset)
                {
                    firstZIP = firstCity;
                }
            }
            if (firstZIP == null)
            {
                return false;
            }

            // A word already claimed by any candidate ends the leftward walk, so neighbouring
            // addresses do not share words.
            List<Word> raw_nameWords_backward = GetLeftSideWords(firstZIP, usedWords);

            if (raw_nameWords_backward.Count == 0)
            {
                return false;
            }

            if (candidate.StateFieldIndex >= 0)
            {
                rawStateWords = candidate.Subfields[candidate.StateFieldIndex].Words;
            }

            // Street spans grow leftwards from the anchor: the last word alone, then the last two,
            // and so on. A query runs whenever the newly added word is made of letters or digits.
            // The first span that matches together with ZIP, city and state, and lies at most one
            // letter word from the anchor, becomes Street1.
            if (this._dbHasStreet)
            {
                List<Word> order_street_words = new List<Word>(raw_nameWords_backward.Count);
                for (int i = raw_nameWords_backward.Count - 1; i >= 0; i--)
                {
                    order_street_words.Insert(0, raw_nameWords_backward[i]);
                    if (IsValidStreetWord(raw_nameWords_backward[i]))
                    {
                        double match = MatchCityState_StreetWords(rawZIPWords, rawCityWords, rawStateWords, order_street_words, true);
                        // The match may cut trailing words from order_street_words before the
                        // distance check uses its last word.
                        if (match > 0 && IsValidStreetCityDistance(order_street_words, firstZIP))
                        {
                            // We have found a result
                            SubfieldMatch streetMatch = new SubfieldMatch(Street1FieldName, order_street_words, match);
                            candidate.StreetFieldIndex = candidate.Subfields.Count;
                            candidate.Subfields.Add(streetMatch);
                            return true;
                        }
                    }
                }
            }

            // The term is searched from the right with exact matching, so it finds the run of
            // matching words nearest the anchor.
            if (!_findExactAddresses && (!String.IsNullOrEmpty(_streetTermDictionary)))
            {
                dictionaryMatch foundMatch = FindInDictionary(raw_nameWords_backward, _streetTermDictionary, true, false);
                if (foundMatch != null)
                {
                    if (_streetNumberPosition == StreetNumberPosition.LeftFromStreetName)
                    {
                        // A term carrying the Street2 ID goes, with everything after it, into a
                        // separate Street2 subfield, and the search is repeated on the remaining
                        // words. Without a second term, only Street2 is stored and used as the
                        // street.
                        if (foundMatch.ExternalID == _Street2ID)
                        {
                            int street2Index = foundMatch.FirstWordIndex;
                            // Move the "Street2" word(s) to the Street2 field.
                            SubfieldMatch street2Match = new SubfieldMatch(Street2FieldName,
                                raw_nameWords_backward.GetRange(street2Index, raw_nameWords_backward.Count - street2Index),
                                foundMatch.Confidence);
                            candidate.Subfields.Add(street2Match);

                            raw_nameWords_backward.RemoveRange(street2Index, raw_nameWords_backward.Count - foundMatch.FirstWordIndex);
                            foundMatch = FindInDictionary(raw_nameWords_backward, _streetTermDictionary, true, false);
                            if (foundMatch != null)
                            {
                                // Adjust FirstWordIndex because we cut off the "Street2" content already.
                                foundMatch.FirstWordIndex = street2Index;
                            }
                            else
                            {
                                // No street term found, return with the street 2 only.
                                candidate.StreetFieldIndex = candidate.Subfields.Count - 1;
                                return true;
                            }
                        }
                        // Also remove words that are left from the street number.
                        for (int i = foundMatch.FirstWordIndex - 1; i > 0; i--)
                        {
                            // Walks left from the term looking for the house number. Non-digit
                            // words are passed over, and so is a number directly preceded by
                            // another number, so the leftmost of adjacent numbers is examined.
                            if (raw_nameWords_backward[i].TextType != TextType.Digits)
                            {
                                continue;
                            }
                            // This is a number.
                            if (i > 0 && raw_nameWords_backward[i - 1].TextType == TextType.Digits)
                            {
                                continue;
                            }
                            // A number preceded by a direction word that itself follows a number
                            // is passed over together with the direction, so the earlier number is
                            // examined next.
                            if (i > 1 && raw_nameWords_backward[i - 2].TextType == TextType.Digits)
                            {
                                // Check for US city direction name like "NW"
                                string direction = raw_nameWords_backward[i - 1].Text;
                                if (_usStreetNumberDirections.Contains(direction))
                                {
                                    i--;   // Adjust index since we have hit anywhere in the direction.
                                    continue;
                                }
                            }
                            // Everything left of the number is dropped, so Street1 starts with it;
                            // when no number is found, the words stay unchanged. Example: for
                            // Call, me, 123, Main, St with St as the term, the result is 123,
                            // Main, St.
                            raw_nameWords_backward.RemoveRange(0, i);
                            break;
                        }
                    }
                    else
                    {
                        // On the right side of the street name, cut off the over-fetched street number.
                        raw_nameWords_backward.RemoveRange(0, foundMatch.FirstWordIndex);
                    }
                    
                    // The remaining words form Street1 with the term's confidence.
                    SubfieldMatch streetMatch = new SubfieldMatch(Street1FieldName, raw_nameWords_backward,
                                foundMatch.Confidence);
                    candidate.StreetFieldIndex = candidate.Subfields.Count;
                    candidate.Subfields.Add(streetMatch);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a street only when at most one letter word lies between its last word and the
        /// anchor word. Both must be in one sentence or in sentences of the same paragraph; digits
        /// and punctuation in between are not counted. Example: St, in, then the city gives a
        /// distance of 1 and passes; St, near, the, then the city gives 2 and fails.
        /// </summary>
        bool IsValidStreetCityDistance(List<Word> streetWords, Word leftCityWord)
        {
            if (streetWords.Count == 0)
            {
                return false;
            }

            int distance = 0;
            Sentence sentence = leftCityWord.OwnerSentence;
            Word rightStreetWord = streetWords.Last();
            if (sentence == rightStreetWord.OwnerSentence)
            {
                // Both city and left street are within the same sentence.
                // Calculate the distance current-sentence only.
                int rightStreetWordIndex = sentence.Words.IndexOf(rightStreetWord);
                int leftCityWordIndex = sentence.Words.IndexOf(leftCityWord);
                for (int i = rightStreetWordIndex + 1; i < leftCityWordIndex; i++)
                {
                    if (sentence.Words[i].TextType == TextType.Letters)
                    {
                        distance++;
                    }
                }
            }
            else if (sentence.OwnerParagraph == rightStreetWord.OwnerSentence.OwnerParagraph)
            {
                bool startCounting = false;
                foreach (Sentence s in sentence.OwnerParagraph.Sentences)
                {
                    foreach (Word w in s.Words)
                    {
                        if (!startCounting)
                        {
                            if (w == rightStreetWord)
                            {
                                startCounting = true;
                            }
                        }
                        else
                        {
                            if (w == leftCityWord)
                            {
                                break;
                            }
                            if (w.TextType == TextType.Letters)
                            {
                                distance++;
                            }
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            if (distance > 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirror of the left-side search, using the database only. Words right of the rightmost
        /// ZIP or city word, within the same sentence, are matched as a whole and may be trimmed at
        /// their end by the match.
        /// </summary>
        bool FindRightSideStreetName(AddressCandidate candidate, HashSet<Word> usedWords)
        {
            Word firstZIP = null;
            Word firstCity = null;
            List<Word> rawZIPWords = null;
            List<Word> rawCityWords = null;
            List<Word> rawStateWords = null;

            if (candidate.ZipFieldIndex >= 0)
            {   
                firstZIP = candidate.Subfields[candidate.ZipFieldIndex].Words.Last();
                rawZIPWords = candidate.Subfields[candidate.ZipFieldIndex].Words;
            }
            if (candidate.CityFieldIndex >= 0)
            {
                firstCity = candidate.Subfields[candidate.CityFieldIndex].Words.Last();
                rawCityWords = candidate.Subfields[candidate.CityFieldIndex].Words;

                if (firstZIP == null)
                {
                    firstZIP = firstCity;
                }
                else if (firstCity.WordOffset > firstZIP.WordOffset)
                {
                    firstZIP = firstCity;
                }
            }
            if (firstZIP == null)
            {
                return false;
            }

            List<Word> raw_nameWords_forward = GetRightSideWords(firstZIP, usedWords);

            if (raw_nameWords_forward.Count == 0)
            {
                return false;
            }

            if (candidate.StateFieldIndex >= 0)
            {
                rawStateWords = candidate.Subfields[candidate.StateFieldIndex].Words;
            }

            // The whole right-side list is queried at once; on success it is trimmed after the
            // matched street words and stored as Street1.
            double match1 = MatchCityState_StreetWords(rawZIPWords, rawCityWords, rawStateWords, raw_nameWords_forward, true);
            if (match1 > 0)
            {
                // We have found a result
                SubfieldMatch streetMatch = new SubfieldMatch(Street1FieldName, raw_nameWords_forward, match1);
                candidate.StreetFieldIndex = candidate.Subfields.Count;
                candidate.Subfields.Add(streetMatch);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects up to nine words ending just before leftMostWord, stepping into earlier
        /// sentences of the same paragraph when a sentence runs out. It stops at a claimed word, at
        /// the paragraph start, or at a comma or colon once three words are collected. Blanks
        /// directly before the anchor are skipped.
        /// </summary>
        static List<Word> GetLeftSideWords(Word leftMostWord, HashSet<Word> usedWords)
        {
            List<Word> words = new List<Word>(9);
            Sentence sentence = leftMostWord.OwnerSentence;
            int wordIndex = sentence.Words.IndexOf(leftMostWord) - 1;
            while (words.Count < 9)
            {
                if (wordIndex < 0)
                {
                    // Continue with the word list from previous text line, if it is connected to blockAddress via a ","
                    Paragraph paragraph = sentence.OwnerParagraph;
                    int sentenceIndex = paragraph.Sentences.IndexOf(sentence);
                    // The walk never leaves the paragraph; reaching its first sentence ends it.
                    if (sentenceIndex == 0)
                    {
                        break;
                    }
                    sentence = paragraph.Sentences[sentenceIndex - 1];
                    wordIndex = sentence.Words.Count - 1;
                    continue;
                }
                Word word = sentence.Words[wordIndex];
                if (usedWords.Contains(word))
                {
                    break;
                }
                if (words.Count >= 3 && (word.Text == "," | word.Text == ":"))
                {
                    break;
                }
                if (words.Count == 0 && word.TextType == TextType.WhiteSpace)
                {
                    // A leading blank can be simply skipped.
                    wordIndex--;
                    continue;
                }

                words.Insert(0, word);
                wordIndex--;
            }

            return words;
        }

        /// <summary>
        /// Collects up to eight words after rightMostWord, within its sentence only, stopping at a
        /// claimed word. A single blank directly after the anchor is skipped.
        /// </summary>
        static List<Word> GetRightSideWords(Word rightMostWord, HashSet<Word> usedWords)
        {
            List<Word> words = new List<Word>(8);
            Sentence sentence = rightMostWord.OwnerSentence;
            int wordIndex = sentence.Words.IndexOf(rightMostWord);
            for (int i = wordIndex+1; i < sentence.Words.Count; i++)
            {
                Word word = sentence.Words[i];
                if (usedWords.Contains(word))
                {
                    break;
                }
                if (i == (wordIndex+1) && word.TextType == TextType.WhiteSpace)
                {
                    // A leading blank can be simply skipped.
                    continue;
                }
                
                words.Add(word);
                if (words.Count >= 8)
                {
                    break;
                }
            }

            return words;
        }

        /// <summary>
        /// Block pipeline. Of the ZIP anchors, only those with a confirmed city on the same line
        /// are kept; each then looks for a street on the line above and names above that. Returns
        /// true when at least one candidate was stored, which skips sentence-style detection for
        /// the paragraph.
        /// </summary>
        bool FindBlockAddress(Paragraph paragraph)
        {
            bool success = false;
            List<AddressCandidate> anchorSnippets = FindZIPCodeAnchors(paragraph);
            anchorSnippets = FindCityStateInBlockMode(anchorSnippets);
            foreach (AddressCandidate candidate in anchorSnippets)
            {
                bool foundStreet = FindStreetInBlockMode(candidate);
                bool foundName = false;
                
                // Names go into a single Lastname subfield when only the last-name field is
                // exported. Otherwise, first and last names are searched separately.
                if (!_firstNameField.ExportField && _lastNameField.ExportField)
                {
                    // Aggregate given and last names into the last name field.
                    foundName = FindMergedNameInBlockMode(candidate, paragraph);
                }
                else
                {
                    foundName = FindNameInBlockMode(candidate);
                }

                // A candidate is stored when each of street and name was either found or is not
                // required.
                if ((foundStreet || !this._street1Field.IsFieldRequired)
                    && (foundName || (!this._firstNameField.IsFieldRequired && !this._lastNameField.IsFieldRequired)))
                {
                    StoreAddressMatchResult(candidate);
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Takes all paragraph lines above the candidate's topmost line as the name block and
        /// requires them to be left aligned. A title found at the start of the first line is
        /// stripped, and the remaining words, blanks included, are stored as one Lastname subfield
        /// with confidence 1.
        /// </summary>
        bool FindMergedNameInBlockMode(AddressCandidate candidate, Paragraph paragraph)
        {
            // Find topmost TextSnippet that contains a word from this branch.
            TextSnippet topmostSnippet = null;
            int topmostSnippetTop = Int32.MaxValue;

            foreach (SubfieldMatch subfieldMatch in candidate.Subfields)
            {
                foreach (Word word in subfieldMatch.Words)
                {
                    if (topmostSnippetTop > word.OwnerTextSnippet.Top)
                    {
                        topmostSnippetTop = word.OwnerTextSnippet.Top;
                        topmostSnippet = word.OwnerTextSnippet;
                    }
                }
            }

            if (topmostSnippet == null)
            {
                return false;
            }

            // Returns false when no paragraph line lies above the topmost line.
            List<TextSnippet> allNameSnippets = GetAllTextSnippetsAbove(paragraph, topmostSnippet);
            if (allNameSnippets.Count == 0)
            {
                return false;
            }

            if (!AreSnippetsLeftAligned(topmostSnippet, allNameSnippets))
            {
                // Mixed titles and names or multiple names cannot be in the block.
                return false;
            }

            // The title is searched left to right with exact matching, in the first returned
            // snippet only. It gets its own subfield only when the title field is exported, but
            // its words are excluded from the last name either way.
            TextSnippet titleSnippet = allNameSnippets[0];
            HashSet<Word> titleWords = new HashSet<Word>();
            dictionaryMatch resultTitle = FindInDictionary(titleSnippet.Words, _titleDictionary, true, true);
            if (resultTitle != null)
            {
                List<Word> titleMatch = new List<Word>();
                for (int i = resultTitle.FirstWordIndex; i < resultTitle.FirstWordIndex + resultTitle.WordCount; i++)
                {
                    titleWords.Add(titleSnippet.Words[i]);
                    titleMatch.Add(titleSnippet.Words[i]);
                }
                if (_titleField.ExportField)
                {
                    SubfieldMatch matchTitle = new SubfieldMatch(TitleFieldName, titleMatch, 1);
                    candidate.Subfields.Add(matchTitle);
                }
            }
            else if (_titleField.IsFieldRequired)
            {
                // Title is required and none has been found.
                return false;
            }

            List<Word> allNameWords = new List<Word>();
            foreach (TextSnippet snippet in allNameSnippets)
            {
                foreach (Word word in snippet.Words)
                {
                    if (!titleWords.Contains(word))
                    {
                        allNameWords.Add(word);
                    }
                }
            }

            // Only title words are excluded, so the blanks and punctuation of the lines stay in
            // the last name.
            SubfieldMatch matchLast = new SubfieldMatch(LastnameFieldName, allNameWords, 1);
            candidate.Subfields.Add(matchLast);

            return true;
        }

        /// <summary>
        /// Accepts the block when the left edges of the topmost line and the name lines spread less
        /// than two average character widths of the topmost line. Example: topmost words 200 wide
        /// over 20 characters give a width of 10, so the left edges must lie within 20 units. A
        /// second pass measures the first name line from its first word after a leading number.
        /// </summary>
        bool AreSnippetsLeftAligned(TextSnippet topmostSnippet, List<TextSnippet> allNameSnippets)
        {
            int left = topmostSnippet.Left;
            int right = topmostSnippet.Left;
            foreach (TextSnippet snippet in allNameSnippets)
            {
                BoundingRectangle br = snippet;
                left = Math.Min(br.Left, left);
                right = Math.Max(br.Left, right);
            }

            int totalWidth = 0;
            int charCount = 0;
            foreach (Word word in topmostSnippet.Words)
            {
                totalWidth += word.Width;
                charCount += word.Text.Length;
            }
            int avergageCharWidth = (totalWidth / charCount);

            if ((right - left) < (avergageCharWidth * 2))
            {
                return true;
            }

            // If the top snippet starts with a number then the following snippets
            // must be left aligned to the FIRST word instead of the left line border.
            left = topmostSnippet.Left;
            right = topmostSnippet.Left;
            for (int i = 0; i < allNameSnippets.Count; i++)
            {
                TextSnippet snippet = allNameSnippets[i];
                Word leftMostWord = null;
                if (i == 0)
                {
                    leftMostWord = GetFirstWordAfterNumber(snippet);
                }
                else
                {
                    leftMostWord = snippet.Words[0];
                }
                left = Math.Min(leftMostWord.Left, left);
                right = Math.Max(leftMostWord.Left, right);
            }
            avergageCharWidth = (totalWidth / charCount);

            if ((right - left) < (avergageCharWidth * 2))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first word that is neither blank nor digits, or the first word when the
        /// snippet has none.
        /// </summary>
        Word GetFirstWordAfterNumber(TextSnippet snippet)
        {
            for (int i = 0; i < snippet.Words.Count; i++)
            {
                Word word = snippet.Words[i];
                if (word.TextType != TextType.WhiteSpace && word.TextType != TextType.Digits)
                {
                    return word;
                }
            }
            return snippet.Words[0];
        }

        /// <summary>
        /// Collects, in paragraph order, the distinct snippets whose top lies above the reference
        /// snippet. Within each sentence, collection stops at the first word that is not above it.
        /// </summary>
        List<TextSnippet> GetAllTextSnippetsAbove(Paragraph paragraph, TextSnippet topmostSnippet)
        {
            HashSet<TextSnippet> textSnipps = new HashSet<TextSnippet>();
            foreach (Sentence s in paragraph.Sentences)
            {
                foreach (Word w in s.Words)
                {
                    TextSnippet snippet = w.OwnerTextSnippet;
                    if (snippet.Top >= topmostSnippet.Top)
                    {
                        break;
                    }
                    textSnipps.Add(snippet);
                }
            }
            return textSnipps.ToList();
        }

        /// <summary>
        /// Checks up to three lines above the candidate's topmost line, each found through
        /// GetSnippetAbove, and takes the first that yields a name from the database or the
        /// dictionaries.
        /// </summary>
        bool FindNameInBlockMode(AddressCandidate candidate)
        {
            TextSnippet topmostSnippet = null;
            TextSnippet snippetToCheck = null;
            int checkedSnippetCount = 0;
            int topmostSnippetTop = Int32.MaxValue;

            foreach (SubfieldMatch subfieldMatch in candidate.Subfields)
            {
                foreach (Word word in subfieldMatch.Words)
                {
                    if (topmostSnippetTop > word.OwnerTextSnippet.Top)
                    {
                        topmostSnippetTop = word.OwnerTextSnippet.Top;
                        topmostSnippet = word.OwnerTextSnippet;
                    }
                }
            }

            if (topmostSnippet == null)
            {
                return false;
            }

            snippetToCheck = GetSnippetAbove(topmostSnippet);

            while (snippetToCheck != null)
            {
                if (checkedSnippetCount++ > 2)
                {
                    break;
                }

                // The line's words are copied because the database step removes matched last-name
                // words from the list it receives.
                List<Word> raw_nameWords_backward = new List<Word>(snippetToCheck.Words);
                if (_dbHasFirstName || _dbHasLastName)
                {
                    if (MatchStreetCity_NamesWords(candidate, raw_nameWords_backward))
                    {
                        return true;
                    }
                }

                if (!_findExactAddresses && FindNameFromDictionary(candidate, raw_nameWords_backward))
                {
                    return true;
                }

                snippetToCheck = GetSnippetAbove(snippetToCheck);
            }

            return false;
        }

        /// <summary>
        /// Matches names against the dictionaries in this order: first name (non-exact, from the
        /// right), a title before it, the last name in the remaining words, and a title before the
        /// last name if none was found yet. Title, first and last name found together are stored at
        /// once. Otherwise company names and company terms are tried, and finally a partial person
        /// name.
        /// </summary>
        bool FindNameFromDictionary(AddressCandidate candidate, List<Word> nameWords)
        {
            dictionaryMatch firstNameResult = null;
            dictionaryMatch lastNameResult = null;
            dictionaryMatch companyNameResult = null;
            dictionaryMatch companyTermResult = null;
            dictionaryMatch resultTitle = null;

            List<Word> nameWordsBeforeTitle = nameWords;
            List<Word> nameWordsDefault = nameWords;

            // Find first name
            firstNameResult = FindInDictionary(nameWords, _firstNameDictionary, false, false);
            // The first name is removed from a copy, so the last-name search cannot find the same
            // words. nameWords itself stays intact for the GetRange calls below.
            if (firstNameResult != null)
            {
                nameWordsBeforeTitle = nameWords.GetRange(0, firstNameResult.FirstWordIndex);
                resultTitle = FindInDictionary(nameWordsBeforeTitle, _titleDictionary);
                nameWordsDefault = new List<Word>(nameWords);   // Clone list, we might change it.
                nameWordsDefault.RemoveRange(firstNameResult.FirstWordIndex, firstNameResult.WordCount);
            }

            // Find last name
            lastNameResult = FindInDictionary(nameWordsDefault, _lastNameDictionary, false, false);
            // Ranges are taken from the list each result was found in, because nameWordsDefault
            // indices differ from nameWords after the removal.
            if (lastNameResult != null && resultTitle == null)
            {
                // If there is no title yet, we take everything left from the last name as the possible title.
                nameWordsBeforeTitle = nameWordsDefault.GetRange(0, lastNameResult.FirstWordIndex);
                resultTitle = FindInDictionary(nameWordsBeforeTitle, _titleDictionary);
            }

            if (resultTitle != null && firstNameResult != null && lastNameResult != null)
            {
                SubfieldMatch matchFirst = new SubfieldMatch(FirstnameFieldName, 
                    nameWords.GetRange(firstNameResult.FirstWordIndex, firstNameResult.WordCount), 
                    firstNameResult.Confidence);
                candidate.Subfields.Add(matchFirst);
                SubfieldMatch matchLast = new SubfieldMatch(LastnameFieldName, 
                    nameWordsDefault.GetRange(lastNameResult.FirstWordIndex, lastNameResult.WordCount), 
                    lastNameResult.Confidence);
                candidate.Subfields.Add(matchLast);
                SubfieldMatch matchTitle = new SubfieldMatch(TitleFieldName, 
                    nameWordsBeforeTitle.GetRange(resultTitle.FirstWordIndex, resultTitle.WordCount), 
                    resultTitle.Confidence);
                candidate.Subfields.Add(matchTitle);
                return true;
            }

            // Might be a company
            companyNameResult = FindInDictionary(nameWords, _companyNameDictionary);
            // A company name becomes the Lastname subfield. It counts as success only when the
            // first name is not required, although the subfield stays on the candidate either way.
            if (companyNameResult != null)
            {
                SubfieldMatch matchCmp = new SubfieldMatch(LastnameFieldName, 
                    nameWords.GetRange(companyNameResult.FirstWordIndex, companyNameResult.WordCount), 
                    companyNameResult.Confidence);
                candidate.Subfields.Add(matchCmp);
                return !(this._firstNameField.IsFieldRequired);
            }

            // A company term marks the whole word list as a company name, stored in Lastname.
            companyTermResult = FindInDictionary(nameWords, _companyTermDictionary, true, false);
            if (companyTermResult != null)
            {
                SubfieldMatch matchCmp = new SubfieldMatch(LastnameFieldName, nameWords, companyTermResult.Confidence);
                candidate.Subfields.Add(matchCmp);
                return !(this._firstNameField.IsFieldRequired);
            }

            // Special case for [title] [first name] [last name] ...
            if (firstNameResult != null || lastNameResult != null)
            {
                // Partial names are accepted only when at least one name was found and every
                // required name field was found. All found parts, including a title, are stored.
                if (firstNameResult != null || !this._firstNameField.IsFieldRequired)
                {
                    if (lastNameResult != null || !this._lastNameField.IsFieldRequired)
                    {
                        // If none of the required fields are found then exit with false (we have found nothing).
                        if (firstNameResult != null)
                        {
                            SubfieldMatch matchFirst = new SubfieldMatch(FirstnameFieldName, 
                                nameWords.GetRange(firstNameResult.FirstWordIndex, firstNameResult.WordCount), 
                                firstNameResult.Confidence);
                            candidate.Subfields.Add(matchFirst);
                        }
                        if (lastNameResult != null)
                        {
                            SubfieldMatch matchLast = new SubfieldMatch(LastnameFieldName, 
                                nameWordsDefault.GetRange(lastNameResult.FirstWordIndex, lastNameResult.WordCount), 
                                lastNameResult.Confidence);
                            candidate.Subfields.Add(matchLast);
                        }
                        if (resultTitle != null)
                        {   
                            SubfieldMatch matchTitle = new SubfieldMatch(TitleFieldName, 
                                nameWordsBeforeTitle.GetRange(resultTitle.FirstWordIndex, resultTitle.WordCount), 
                                resultTitle.Confidence);
                            candidate.Subfields.Add(matchTitle);
                        }
                        return true;
                    }
                }
            }

            // not matched
            return false;
        }

        /// <summary>
        /// Takes the line directly above the ZIP and city line as the street line. With no valid
        /// line above, the result depends only on whether Street1 is required.
        /// </summary>
        bool FindStreetInBlockMode(AddressCandidate candidate)
        {
            // Find an overlapping text snippet that shows the street name. (Usually one TextLine above the ZIP code.)
            TextSnippet zipCitySnippet = candidate.ZIPCitySnippet;
            // GetSnippetAbove skips lines already used by stored addresses and looks at most four
            // line heights up.
            TextSnippet streetSnippet = GetSnippetAbove(zipCitySnippet);
            if (streetSnippet == null)
            {
                if (this._street1Field.IsFieldRequired)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            List<Word> raw_nameWords_backward;
            // The database query uses the line without its house number, but the stored Street1
            // holds all words of the line.
            if (_dbHasStreet)
            {
                raw_nameWords_backward = GetStreetWords(streetSnippet.Words);
                List<Word> rawStateWords = null;
                if (candidate.StateFieldIndex != -1)
                {
                    rawStateWords = candidate.Subfields[candidate.StateFieldIndex].Words;
                }

                double match2 = MatchCityState_StreetWords(candidate.Subfields[candidate.ZipFieldIndex].Words,
                    candidate.Subfields[candidate.CityFieldIndex].Words, rawStateWords, 
                    raw_nameWords_backward, false);
                if (match2 > 0)
                {
                    // We have found a result
                    SubfieldMatch streetMatch = new SubfieldMatch(Street1FieldName, streetSnippet.Words, match2);
                    candidate.StreetFieldIndex = candidate.Subfields.Count;
                    candidate.Subfields.Add(streetMatch);
                    return true;
                }
            }

            if (!_findExactAddresses && (!String.IsNullOrEmpty(_streetTermDictionary)))
            {
                // The dictionary path works on a fresh copy of the full line, including any house
                // number.
                raw_nameWords_backward = new List<Word>(streetSnippet.Words);
                dictionaryMatch foundMatch = FindInDictionary(raw_nameWords_backward, _streetTermDictionary, true, false);
                if (foundMatch != null)
                {
                    // A Street2 term is split off only when the street number sits left of the
                    // street name. When the term starts the line, only Street2 is stored, and
                    // success depends on Street1 not being required.
                    if ((foundMatch.ExternalID == _Street2ID) &&
                        (this._streetNumberPosition == StreetNumberPosition.LeftFromStreetName))
                    {
                        int street2Index = foundMatch.FirstWordIndex;
                        // Move the "Street2" word(s) to the Street2 field.
                        SubfieldMatch street2Match = new SubfieldMatch(Street2FieldName,
                            raw_nameWords_backward.GetRange(street2Index,
                            raw_nameWords_backward.Count - street2Index), foundMatch.Confidence);
                        candidate.Subfields.Add(street2Match);
                        if (street2Index > 0)
                        {
                            raw_nameWords_backward.RemoveRange(
                                street2Index, raw_nameWords_backward.Count - foundMatch.FirstWordIndex);
                        }
                        else
                        {
                            candidate.StreetFieldIndex = candidate.Subfields.Count - 1;
                            return !this._street1Field.IsFieldRequired;
                        }
                    }

                    SubfieldMatch streetMatch = new SubfieldMatch(Street1FieldName, raw_nameWords_backward,
                        foundMatch.Confidence);
                    candidate.StreetFieldIndex = candidate.Subfields.Count;
                    candidate.Subfields.Add(streetMatch);
                    return true;
                }
            }

            // When no street was found, the candidate is acceptable only if Street1 is optional.
            return !this._street1Field.IsFieldRequired;
        }

        /// <summary>
        /// Queries the fuzzy database with an optional ZIP, the city, an optional state and the
        /// street words, returning the top similarity or 0. The street column is fuzzy with a 0.79
        /// threshold. With filterStreetWords, the caller's list is trimmed after the matched street
        /// words, keeping a trailing house number.
        /// </summary>
        double MatchCityState_StreetWords(List<Word> zipWords, List<Word> cityWords, List<Word> stateWords, 
            List<Word> streetWords, bool filterStreetWords)
        {
            if (_generalAddressDB == null)
            {
                return 0;
            }

            QueryRecord query = new QueryRecord();

            if (zipWords != null && zipWords.Count > 0)
            {
                QueryColumn column = CreateQueryColumn(GENERAL_DB_ZIP_COLUMN, zipWords);
                if (column == null)
                {
                    return 0;
                }
                query.AddColumn(column);
            }
            QueryColumn cityColumn = CreateQueryColumn(GENERAL_DB_CITY_COLUMN, cityWords);
            if (cityColumn == null)
            {
                return 0;
            }
            cityColumn.MinimumMatchedWordCount = 1;
            cityColumn.EnforceFuzzyMatch = true;
            query.AddColumn(cityColumn);

            // A state list that yields no query words makes the whole match fail.
            if (stateWords != null && stateWords.Count > 0)
            {
                QueryColumn column = CreateQueryColumn(GENERAL_DB_STATE_COLUMN, stateWords);
                if (column == null)
                {
                    return 0;
                }
                query.AddColumn(column);
            }

            List<int> wordMapping = new List<int>();
            QueryColumn streetColumn = CreateQueryColumn(GENERAL_DB_STREET_COLUMN, streetWords, false, wordMapping);
            if (streetColumn == null)
            {
                return 0;
            }
            streetColumn.EnforceFuzzyMatch = true;
            streetColumn.FuzzyMatchingThreshold = 0.79;
            streetColumn.MinimumMatchedWordCount = -1;
            query.AddColumn(streetColumn);
            query.CreateColumnMatchingDetails = true;

            RecordSearchResult result = _generalAddressDB.MatchRecord(query);

            if (result.ResultItems.Count > 0)
            {
                if (filterStreetWords)
                {
                    ColumnSearchResultItem resultItem =
                        result.ResultItems[0].ColumnResults.FirstOrDefault(col => col.ColumnIndex == GENERAL_DB_STREET_COLUMN);
                    if (resultItem != null)
                    {
                        // Cut away excessive words
                        int matchedWordCount = resultItem.MatchedWordCount;
                        // Maps the matched query word count back to a count of original words
                        // through wordMapping. Example: a mapping of 0, 2, 3 with two matched
                        // words gives 2+1=3 words.
                        if (matchedWordCount > 0 && matchedWordCount - 1 < wordMapping.Count)
                        {
                            matchedWordCount = wordMapping[matchedWordCount - 1] + 1;
                        }
                        RemoveUnmatchedStreetWords(streetWords, matchedWordCount);
                    }
                }
                return result.ResultItems[0].Similarity;
            }

            return 0;
        }

        /// <summary>
        /// Removes unmapped street words, and optionally unmapped ambiguous extra words.
        /// </summary>
        void RemoveUnmatchedStreetWords(List<Word> streetWords, int matchedWordCount)
        {
            // Keeps the first matchedWordCount words plus a following house number. Example: Main,
            // St, comma, 12, -, 14, Berlin with 2 matched keeps everything up to 14. Main, St,
            // comma, Berlin keeps only Main, St, because the comma is given back when no number
            // follows.
            bool foundAlphaNumericSeparator = false;
            int indexAdjust = 0;
            int blankCount = 0;
            indexAdjust = matchedWordCount;

            // Skip over blanks and punctuation leftover from matching.
            for (int i = indexAdjust; i < streetWords.Count; i++)
            {
                Word word = streetWords[i];
                if (word.Text == "." || word.Text == ",")
                {
                    blankCount++;
                    indexAdjust++;
                }
                else
                {
                    break;
                }
            }

            // Single letters count like digits, so numbers such as 12 a, or ranges such as 12-14,
            // stay with the street.
            for (int i = indexAdjust; i < streetWords.Count; i++)
            {
                Word word = streetWords[i];
                if (word.TextType == TextType.Digits || (word.TextType == TextType.Letters && word.Text.Length == 1))
                {
                    foundAlphaNumericSeparator = true;
                    indexAdjust++;
                }
                else if (foundAlphaNumericSeparator && word.Text == "-")
                {
                    indexAdjust++;
                }
                else
                {
                    break;
                }
            }
            if (!foundAlphaNumericSeparator)
            {
                // Without a following number, the punctuation skipped above is given back, and it
                // is removed with the rest.
                indexAdjust -= blankCount;
            }

            if (streetWords.Count > indexAdjust)
            {
                streetWords.RemoveRange(indexAdjust, streetWords.Count - indexAdjust);
            }
        }

        /// <summary>
        /// Drops a house number before querying. With the number right of the name, trailing digit
        /// words are cut; otherwise leading ones are. At least one word is kept when the list is
        /// not empty. Example: 12, Main, St becomes Main, St.
        /// </summary>
        List<Word> GetStreetWords(IList<Word> words)
        {
            List<Word> streetWordsBackward = new List<Word>(words.Count);
            if (this._streetNumberPosition == StreetNumberPosition.RightFromStreetName)
            {
                // Skip over potential street number.
                int lastWordIndex = words.Count - 1;
                for (; lastWordIndex > 0; lastWordIndex--)
                {
                    if (words[lastWordIndex].TextType != TextType.Digits)
                    {
                        break;
                    }
                }
                for (int i = 0; i <= lastWordIndex; i++)
                {
                    streetWordsBackward.Add(words[i]);
                }
            }
            else
            {
                // Skip over potential street number.
                int lastWordIndex = 0;
                for (; lastWordIndex < words.Count - 1; lastWordIndex++)
                {
                    if (words[lastWordIndex].TextType != TextType.Digits)
                    {
                        break;
                    }
                }
                for (int i = lastWordIndex; i < words.Count; i++)
                {
                    streetWordsBackward.Add(words[i]);
                }
            }

            return streetWordsBackward;
        }

        /// <summary>
        /// Searches upward, from the line above the snippet's line, for the snippet with the
        /// largest horizontal overlap, skipping lines where that snippet already carries an address
        /// match. Lines whose Bottom is below Top minus four line heights end the search: with Top
        /// 500 and Height 20, a line with Bottom under 420 stops it.
        /// </summary>
        TextSnippet GetSnippetAbove(TextSnippet snippet)
        {
            TextLine line = snippet.OwnerTextLine;
            Page page = line.OwnerPage;
            int currentLineIndex = page.TextLines.IndexOf(snippet.OwnerTextLine);
            if (currentLineIndex <= 0)
            {
                // No text line above this one.
                return null;
            }

            int minTop = line.Top - line.Height * 4; // no need to check TextLines higher up.

            for (int i = currentLineIndex - 1; i >= 0; i--)
            {
                TextLine lineToCheck = page.TextLines[i];
                if (lineToCheck.Bottom < minTop)
                {
                    break;
                }
                TextSnippet snippetToCheck = GetOverlappingTextSnippet(snippet, lineToCheck);

                if (snippetToCheck != null && IsSnippetValid(snippetToCheck))
                {
                    return snippetToCheck;
                }
            }
            return null;
        }

        /// <summary>
        /// Rejects a snippet when any of its words already holds a match from an address locator,
        /// so an address stored earlier is not reused as a street or name.
        /// </summary>
        bool IsSnippetValid(TextSnippet snippet)
        {
            foreach (Word w in snippet.Words)
            {
                if (w.HasContentLocatorMatches)
                {
                    foreach (ContentLocatorMatch possibleMatch in w.ContentLocatorMatches)
                    {
                        if (possibleMatch.LocatorMethod == AddressLocator._addressLocatorMethodName)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Overlap is the shared horizontal extent, and only positive overlaps count. A line
        /// without an overlapping snippet therefore yields null.
        /// </summary>
        TextSnippet GetOverlappingTextSnippet(TextSnippet refSnippet, TextLine textLine)
        {
            int maxHorizontalOverlap = 0;
            TextSnippet bestSnippet = null;
            foreach (TextSnippet checkedSnippet in textLine.Snippets)
            {
                // Example: snippets spanning 100 to 300 and 250 to 400 overlap by 300 minus 250,
                // that is 50.
                int overLap = Math.Min(refSnippet.Right, checkedSnippet.Right) - Math.Max(refSnippet.Left, checkedSnippet.Left);
                if (overLap > maxHorizontalOverlap)
                {
                    maxHorizontalOverlap = overLap;
                    bestSnippet = checkedSnippet;
                }
            }
            return bestSnippet;
        }

        /// <summary>
        /// Database name lookup for a candidate. It needs ZIP and street unless those fields are
        /// optional, then adds first and last name subfields from the match. Returns false when a
        /// required name part is missing, even if the other part was already added.
        /// </summary>
        bool MatchStreetCity_NamesWords(AddressCandidate candidate, List<Word> rawNameWords)
        {
            List<Word> firstNameWords = new List<Word>();
            List<Word> lastNameWords = new List<Word>();

            List<Word> rawZIPWords = null;
            if (candidate.ZipFieldIndex >= 0)
            {   
                rawZIPWords = candidate.Subfields[candidate.ZipFieldIndex].Words;
            }
            else
            {
                if (this._zipField.IsFieldRequired)
                {
                    return false;
                }
            }

            List<Word> rawCityWords = null;
            if (candidate.CityFieldIndex >= 0)
            {   
                rawCityWords = candidate.Subfields[candidate.CityFieldIndex].Words;
            }

            List<Word> rawStreetWords = null;
            if (candidate.StreetFieldIndex >= 0)
            {   
                rawStreetWords = candidate.Subfields[candidate.StreetFieldIndex].Words;
            }
            else
            {
                if (this._street1Field.IsFieldRequired)
                {
                    return false;
                }
            }

            double result = MatchStreetCity_NamesWords(rawZIPWords, rawCityWords, rawStreetWords, rawNameWords, 
                firstNameWords, lastNameWords);

            if (result > 0)
            {
                if (firstNameWords.Count > 0)
                {
                    SubfieldMatch firstMatch = new SubfieldMatch(FirstnameFieldName, firstNameWords, result);
                    candidate.StreetFieldIndex = candidate.Subfields.Count;
                    candidate.Subfields.Add(firstMatch);
                }
                else
                {
                    if (this._firstNameField.IsFieldRequired)
                    {
                        return false;
                    }
                }

                if (lastNameWords.Count > 0)
                {
                    SubfieldMatch lastMatch = new SubfieldMatch(LastnameFieldName, lastNameWords, result);
                    candidate.StreetFieldIndex = candidate.Subfields.Count;
                    candidate.Subfields.Add(lastMatch);
                }
                else
                {
                    if (this._lastNameField.IsFieldRequired)
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds last-name words, then first-name words, in inNameWords. In exact mode the query
        /// also carries ZIP, city and street, so only names of that record can match. Last names
        /// are tried at each start position and the first hit wins; its words go to
        /// outLastNameWords and are removed from inNameWords. First names are then searched in what
        /// remains, and the larger similarity is returned.
        /// </summary>
        double MatchStreetCity_NamesWords(List<Word> zipWords, List<Word> cityWords, List<Word> streetWords, 
            List<Word> inNameWords, List<Word> outFirstNameWords, List<Word> outLastNameWords)
        {
            if (_generalAddressDB == null)
            {
                return 0;
            }
            if (inNameWords == null || inNameWords.Count == 0)
            {
                return 0;
            }

            QueryRecord query = new QueryRecord();
            query.CreateColumnMatchingDetails = true;

            if (_findExactAddresses)
            {
                if (zipWords != null && zipWords.Count > 0)
                {
                    QueryColumn column = CreateQueryColumn(GENERAL_DB_ZIP_COLUMN, zipWords);
                    if (column == null)
                    {
                        return 0;
                    }
                    query.AddColumn(column);
                }
                QueryColumn cityColumn = CreateQueryColumn(GENERAL_DB_CITY_COLUMN, cityWords);
                if (cityColumn == null)
                {
                    return 0;
                }
                cityColumn.MinimumMatchedWordCount = 1;
                cityColumn.EnforceFuzzyMatch = true;
                query.AddColumn(cityColumn);
                if (streetWords != null && streetWords.Count > 0)
                {
                    QueryColumn column = CreateQueryColumn(GENERAL_DB_STREET_COLUMN, streetWords);
                    if (column != null)
                    {
                        column.EnforceFuzzyMatch = true;
                        column.FuzzyMatchingThreshold = 0.79;
                        column.MinimumMatchedWordCount = -1;
                        query.AddColumn(column);
                    }
                }
            }

            double similarityLast = 0;
            // preserveWordCount keeps a stop word in place of each skipped token, so those tokens
            // keep their positions for the GetRange below.
            QueryColumn lastnameColumn = CreateQueryColumn(GENERAL_DB_LASTNAME_COLUMN, inNameWords, true);
            if (lastnameColumn != null)
            {
                lastnameColumn.EnforceFuzzyMatch = true;
                lastnameColumn.MinimumMatchedWordCount = 1;
                query.AddColumn(lastnameColumn);

                for (int i = 0; i < lastnameColumn.Words.Count; i++)
                {
                    if (lastnameColumn.Words[i] == _stopWord)
                    {
                        continue;
                    }
                    lastnameColumn.StartWordIndex = i;
                    RecordSearchResult result = _generalAddressDB.MatchRecord(query);
                    if (result.ResultItems.Count > 0)
                    {
                        ColumnSearchResultItem lastnameColumnResult = result.ResultItems[0].ColumnResults.FirstOrDefault(
                            col => col.ColumnIndex == GENERAL_DB_LASTNAME_COLUMN);
                        if (lastnameColumnResult != null)
                        {
                            outLastNameWords.AddRange(inNameWords.GetRange(i, lastnameColumnResult.MatchedWordCount));
                            similarityLast = lastnameColumnResult.Similarity;
                            break;
                        }
                    }
                }
            }

            if (lastnameColumn != null)
            {
                query.RemoveColumn(lastnameColumn);
            }

            // In exact mode, the found last name is added back as a fixed column, so the first
            // name must come from the same record.
            if (similarityLast > 0 && _findExactAddresses)
            {
                lastnameColumn = CreateQueryColumn(GENERAL_DB_LASTNAME_COLUMN, outLastNameWords);
                if (lastnameColumn == null)
                {
                    return similarityLast;
                }
                lastnameColumn.EnforceFuzzyMatch = true;
                lastnameColumn.MinimumMatchedWordCount = 1;
                query.AddColumn(lastnameColumn);
            }

            // This removal changes the caller's list.
            for (int i = inNameWords.Count - 1; i >= 0; i--)
            {
                if (outLastNameWords.Contains(inNameWords[i]))
                {
                    inNameWords.RemoveAt(i);
                }
            }

            double similarityFirst = 0;
            // When the last name took every word, no column can be built, and the last-name
            // similarity alone is returned.
            QueryColumn firstnameColumn = CreateQueryColumn(GENERAL_DB_FIRSTNAME_COLUMN, inNameWords, true);
            if (firstnameColumn == null)
            {
                // Return the result without first name.
                return similarityLast;
            }
            firstnameColumn.EnforceFuzzyMatch = true;
            firstnameColumn.MinimumMatchedWordCount = 1;
            query.AddColumn(firstnameColumn);
            for (int i = 0; i < firstnameColumn.Words.Count; i++)
            {
                if (firstnameColumn.Words[i] == _stopWord)
                {
                    continue;
                }
                firstnameColumn.StartWordIndex = i;
                RecordSearchResult result = _generalAddressDB.MatchRecord(query);
                if (result.ResultItems.Count > 0)
                {
                    ColumnSearchResultItem firstnameColumnResult = result.ResultItems[0].ColumnResults.FirstOrDefault(
                        col => col.ColumnIndex == GENERAL_DB_FIRSTNAME_COLUMN);
                    if (firstnameColumnResult != null)
                    {
                        outFirstNameWords.AddRange(inNameWords.GetRange(i, firstnameColumnResult.MatchedWordCount));
                        similarityFirst = firstnameColumnResult.Similarity;
                        break;
                    }
                }
            }

            return Math.Max(similarityFirst, similarityLast);
        }

        List<AddressCandidate> FindCityStateInBlockMode(List<AddressCandidate> candidates)
        {
            List<AddressCandidate> matchedCandidates = new List<AddressCandidate>(candidates.Count);
            foreach (AddressCandidate candidate in candidates)
            {
                if (FindCityStateInBlockMode(candidate))
                {
                    matchedCandidates.Add(candidate);
                }
            }
            return matchedCandidates;
        }

        /// <summary>
        /// Block mode takes the rest of the ZIP line on the city side, separates a state, and
        /// confirms ZIP and city together without trimming the city words.
        /// </summary>
        bool FindCityStateInBlockMode(AddressCandidate candidate)
        {
            List<Word> usedCityWords = GetCityWordsBlockMode(candidate.ZIPCitySnippet, 
                candidate.Subfields[candidate.ZipFieldIndex].Words);

            if (usedCityWords.Count == 0)
            {
                return false;
            }

            List<Word> usedStateWords = null;
            if (_expectStateName)
            {
                usedStateWords = FindStateWords(usedCityWords, candidate);
            }

            // A single-word city skips the narrowing step and goes straight to the combined ZIP
            // and city match.
            if (usedCityWords.Count > 1)
            {   // No database lookup for a single word city name.
                if (!FindCityWordsFromDB(usedCityWords))
                {
                    return false;
                }
            }

            // Called without filtering, so every collected city word stays in the City subfield.
            double similarity = MatchCityStateWords(candidate.Subfields[candidate.ZipFieldIndex].Words,
                usedCityWords, usedStateWords, false);
            if (similarity > 0)
            {
                SubfieldMatch match = new SubfieldMatch(CityFieldName, usedCityWords, similarity);
                candidate.CityFieldIndex = candidate.Subfields.Count;
                candidate.Subfields.Add(match);
                return true;
            }
            return false;
        }

        /// <summary>
        /// State words come from the database when it holds states. Otherwise, or when that search
        /// finds nothing, the state dictionary is tried. Each successful path adds a State subfield
        /// and removes the state words from cityWords, but the returned list holds only the
        /// database result.
        /// </summary>
        List<Word> FindStateWords(List<Word> cityWords, AddressCandidate candidate)
        {
            List<Word> stateWords = null;

            if (this._dbHasState)
            {
                stateWords = FindStateWordsFromDB(cityWords, candidate);
            }

            if (stateWords == null || stateWords.Count == 0)
            {
                // No state found from database, try the state dictionary.
                if (!String.IsNullOrEmpty(_stateNameDictionary))
                {
                    FindStateWordsFromDictionary(cityWords, candidate);
                }
            }

            return stateWords;
        }

        /// <summary>
        /// Exact search from the right. The matched range is copied into a State subfield and cut
        /// from cityWords wherever it sits.
        /// </summary>
        List<Word> FindStateWordsFromDictionary(List<Word> cityWords, AddressCandidate candidate)
        {
            List<Word> stateWords = null;
            dictionaryMatch stateMatch = FindInDictionary(cityWords, _stateNameDictionary, true, false);
            if (stateMatch != null)
            {
                // We have found a result
                stateWords = new List<Word>(stateMatch.WordCount);
                for (int i = stateMatch.FirstWordIndex; i < stateMatch.FirstWordIndex + stateMatch.WordCount; i++)
                {
                    stateWords.Add(cityWords[i]);
                }
                SubfieldMatch match = new SubfieldMatch(StateFieldName, stateWords, stateMatch.Confidence);
                candidate.StateFieldIndex = candidate.Subfields.Count;
                candidate.Subfields.Add(match);
                cityWords.RemoveRange(stateMatch.FirstWordIndex, stateMatch.WordCount);
            }
            return stateWords;
        }
        
        /// <summary>
        /// Searches state names exactly from each start position, beginning at the end. The first
        /// hit takes all words from that position to the end as the state and cuts them from
        /// cityWords; stop-word positions count toward the six tries. Example: for Springfield,
        /// blank, IL, position 2 is tried first; if IL hits, it becomes the state and Springfield,
        /// blank stay as city words.
        /// </summary>
        List<Word> FindStateWordsFromDB(List<Word> cityWords, AddressCandidate candidate)
        {
            List<string> words = new List<string>(cityWords.Count);
            int tries = 0;
            
            List<Word> stateWords = null;
            foreach (Word word in cityWords)
            {
                if (word.TextType == TextType.Letters)
                {
                    words.Add(word.Text);
                }
                else
                {
                    words.Add(_stopWord);
                }
            }

            QueryRecord query = new QueryRecord();
            QueryColumn column = new QueryColumn(GENERAL_DB_STATE_COLUMN, words);
            column.SearchExact = true;
            column.MinimumMatchedWordCount = 1;
            query.AddColumn(column);

            for (int i = words.Count - 1; i >= 0; i--)
            {
                if (tries++ > 5)
                {
                    break;
                }
                if (words[i] == _stopWord)
                {
                    continue;
                }
                column.StartWordIndex = i;
                RecordSearchResult result = _generalAddressDB.MatchRecord(query);
                if (result.ResultItems.Count > 0)
                {
                    stateWords = new List<Word>(words.Count);
                    for (int j = i; j < words.Count; j++)
                    {
                        stateWords.Add(cityWords[j]);
                    }
                    SubfieldMatch match = new SubfieldMatch(StateFieldName, stateWords);
                    match.Confidence = result.ResultItems[0].Similarity;
                    candidate.StateFieldIndex = candidate.Subfields.Count;
                    candidate.Subfields.Add(match);
                    cityWords.RemoveRange(i, cityWords.Count - i);
                    break;
                }
            }
            return stateWords;
        }

        /// <summary>
        /// Result of a dictionary search: the start index and word count within the searched list,
        /// the hit's similarity, and its external phrase ID.
        /// </summary>
        class dictionaryMatch
        {
            public int FirstWordIndex;
            public int WordCount;
            public double Confidence;
            public string ExternalID;
        }

        /// <summary>
        /// Resolves the dictionary by name through the owner project and loads it. An empty or
        /// unknown name yields null, so an unset dictionary simply produces no match.
        /// </summary>
        dictionaryMatch FindInDictionary(IList<Word> words, string dictionaryName, bool exactMatch = true, 
            bool leftToRight = true)
        {
            DictionaryDefinition dictionaryDef = null;

            dictionaryDef = GetDictionaryDefinition(dictionaryName);
            if (dictionaryDef == null)
            {
                return null;
            }

            dictionaryDef.LoadDictionaries();

            return FindInDictionary(words, dictionaryDef, exactMatch, leftToRight);
        }

        /// <summary>
        /// The definition's items are tried in order, and the first loaded item with a match
        /// decides.
        /// </summary>
        static dictionaryMatch FindInDictionary(IList<Word> words, DictionaryDefinition dictionaryDef, 
            bool exactMatch, bool leftToRight)
        {
            foreach (DictionaryItem item in dictionaryDef.DictionaryItems)
            {
                if (!item.IsLoaded)
                {
                    continue;
                }

                dictionaryMatch match = FindInSingleDictionary(words, item.Dictionary, exactMatch, leftToRight);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts words with concern of STOPWORDS
        /// </summary>
        static dictionaryMatch FindInSingleDictionary(IList<Word> inputWords, PhraseDictionary phraseDictionary,
            bool exactMatch, bool leftToRight)
        {
            // Letter words are searched by their text, and other tokens become stop words that are
            // never used as start positions. Every position shares the same exactMatch flag.
            List<string> words = new List<string>(inputWords.Count);
            List<bool> exactMatches = new List<bool>(inputWords.Count);
            dictionaryMatch matchResult = null;

            foreach (Word word in inputWords)
            {
                if (word.TextType == TextType.Letters)
                {
                    words.Add(word.Text);
                }
                else
                {
                    words.Add(_stopWord);
                }
                exactMatches.Add(exactMatch);
            }

            // Left to right, the first start position with a hit wins.
            if (leftToRight)
            {
                for (int i = 0; i < words.Count; i++)
                {
                    if (words[i] == _stopWord)
                    {
                        continue;
                    }
                    PhraseSearchResult result = phraseDictionary.SearchPhrase(words, exactMatches, i);
                    if (result.ResultItems.Count > 0)
                    {
                        PhraseSearchResultItem res0 = result.ResultItems[0];
                        matchResult = new dictionaryMatch();
                        matchResult.FirstWordIndex = i;
                        matchResult.WordCount = res0.WordCount;
                        matchResult.Confidence = res0.Similarity;
                        matchResult.ExternalID = res0.ExternalPhraseID;
                        break;
                    }
                }
            }
            else
            {
                // Right to left, the search finds the rightmost run of consecutive hitting
                // positions and extends it leftwards. The run ends at a stop word, at a miss, or
                // at a switch to or from the Street2 ID after a hit. Example: for x, A, B, y where
                // A and B hit, y misses, B hits, A hits and replaces it, and x misses and ends the
                // scan, giving FirstWordIndex 1.
                for (int i = words.Count - 1; i >= 0; i--)
                {
                    if (words[i] == _stopWord)
                    {
                        if (matchResult != null)
                        {
                            break;
                        }
                        continue;
                    }
                    PhraseSearchResult result = phraseDictionary.SearchPhrase(words, exactMatches, i);
                    if (result.ResultItems.Count > 0)
                    {
                        PhraseSearchResultItem res0 = result.ResultItems[0];
                        // A Street2 term beside a term with a different ID marks a boundary, so
                        // the run stops there.
                        if (matchResult != null && res0.ExternalPhraseID != matchResult.ExternalID
                            && (res0.ExternalPhraseID == _Street2ID || matchResult.ExternalID == _Street2ID))
                        {
                            break;
                        }
                        matchResult = new dictionaryMatch();
                        matchResult.FirstWordIndex = i;
                        matchResult.WordCount = res0.WordCount;
                        matchResult.Confidence = res0.Similarity;
                        matchResult.ExternalID = res0.ExternalPhraseID;
                    }
                    else
                    {
                        if (matchResult != null)
                        {
                            break;
                        }
                    }
                }
            }

            return matchResult;
        }

        DictionaryDefinition GetDictionaryDefinition(string dictionaryName)
        {
            if (String.IsNullOrEmpty(dictionaryName))
            {
                return null;
            }

            if (!_ownerProject.ContainsDictionaryDefinition(dictionaryName))
            {
                return null;
            }

            return _ownerProject.GetDictionaryDefinitionByName(dictionaryName);
        }

        /// <summary>
        /// Confirms ZIP, city and an optional state together. Returns 0 when the ZIP or city words
        /// produce no query words. With filterCityWords, the city list is cut after the matched
        /// words, mapped back through wordMapping.
        /// </summary>
        double MatchCityStateWords(List<Word> zipWords, List<Word> cityWords, List<Word> stateWords, 
            bool filterCityWords)
        {
            if (_generalAddressDB == null)
            {
                return 0;
            }

            QueryRecord query = new QueryRecord();
            
            List<int> wordMapping = new List<int>();
            QueryColumn zipColumn = CreateQueryColumn(GENERAL_DB_ZIP_COLUMN, zipWords);
            if (zipColumn == null)
            {
                return 0;
            }
            query.AddColumn(zipColumn);
            QueryColumn cityColumn = CreateQueryColumn(GENERAL_DB_CITY_COLUMN, cityWords, false, wordMapping);
            if (cityColumn == null)
            {
                return 0;
            }
            cityColumn.MinimumMatchedWordCount = 1;
            cityColumn.EnforceFuzzyMatch = true;
            query.AddColumn(cityColumn);

            if (stateWords != null && stateWords.Count > 0)
            {
                QueryColumn column = CreateQueryColumn(GENERAL_DB_STATE_COLUMN, stateWords);
                if (column != null)
                {
                    query.AddColumn(column);
                }
            }

            // Column details are requested only when city words are to be trimmed, which is the
            // only time they are read.
            query.CreateColumnMatchingDetails = filterCityWords;

            RecordSearchResult result = _generalAddressDB.MatchRecord(query);

            if (result.ResultItems.Count > 0)
            {
                if (filterCityWords)
                {
                    ColumnSearchResultItem resultItem =
                        result.ResultItems[0].ColumnResults.FirstOrDefault(col => col.ColumnIndex == GENERAL_DB_CITY_COLUMN);
                    if (resultItem != null)
                    {
                        int matchedWordCount = resultItem.MatchedWordCount;
                        if (matchedWordCount > 0 && matchedWordCount - 1 < wordMapping.Count)
                        {
                            matchedWordCount = wordMapping[matchedWordCount - 1] + 1;
                        }
                        if (cityWords.Count > matchedWordCount)
                        {
                            // Filter out any surplus cities words
                            cityWords.RemoveRange(matchedWordCount, cityWords.Count - matchedWordCount);
                        }
                    }
                }
                return result.ResultItems[0].Similarity;
            }

            return 0;
        }

        /// <summary>
        /// US street direction abbreviations that may follow a street number.
        /// </summary>
        static HashSet<string> _usStreetNumberDirections = new HashSet<string>(new List<string>()
                {"W", "SW", "S", "SE", "E", "NE", "N", "NW"});

        /// <summary>
        /// Letter and digit tokens form query words; blanks and punctuation do not.
        /// </summary>
        static bool IsValidStreetWord(Word word)
        {
            if (word.TextType == TextType.Digits || word.TextType == TextType.Letters)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns words into query strings. Letter and digit words are filtered to the normalized
        /// spelling, and a word touching the previous one, with no whitespace and within half a
        /// character, is appended to it. Example: 12 directly followed by a, then a comma and Main,
        /// gives 12a and Main with mapping 1, 3; with preserveWordCount the comma adds a stop word,
        /// giving mapping 1, 2, 3. Returns null when no query word results.
        /// </summary>
        QueryColumn CreateQueryColumn(int columnIndex, List<Word> words, bool preserveWordCount = false, List<int> wordMappings = null)
        {
            List<string> wordsToMatch = new List<string>();
            bool gapOpen = false;   
            Word lastWord = null;
            for (int i = 0; i < words.Count; i++)
            {
                Word nextWord = words[i];
                if (IsValidStreetWord(nextWord))
                {
                    if (gapOpen && HasNoGap(lastWord, nextWord))
                    {
                        wordsToMatch[wordsToMatch.Count - 1] += FilterAddressWord(nextWord.Text);
                        if (wordMappings != null)
                        {
                            wordMappings[wordMappings.Count - 1] = i;
                        }
                    }
                    else
                    {
                        wordsToMatch.Add(FilterAddressWord(nextWord.Text));
                        if (wordMappings != null)
                        {
                            wordMappings.Add(i);
                        }
                    }
                    gapOpen = false;
                    // Merging is considered only after a word that has no following whitespace.
                    if (nextWord.FollowingWhitespaces.Count == 0)
                    {
                        gapOpen = true;
                    }
                }
                else
                {
                    gapOpen = false;
                    if (preserveWordCount)
                    {
                        wordsToMatch.Add(_stopWord);
                        if (wordMappings != null)
                        {
                            wordMappings.Add(i);
                        }
                    }
                }
                lastWord = nextWord;
            }
            if (wordsToMatch.Count == 0)
            {
                return null;
            }
            return new QueryColumn(columnIndex, wordsToMatch);
        }

        /// <summary>
        /// Uses the average character width of the previous word; the words count as touching when
        /// the gap is under half of it. Example: a width of 40 over 4 characters gives 10, so gaps
        /// under 5 units merge.
        /// </summary>
        bool HasNoGap(Word lastWord, Word word)
        {
            int charWidth1 = lastWord.Width / lastWord.Text.Length;
            int charWidth2 = lastWord.Width / lastWord.Text.Length;
            int charWidth = (charWidth1 + charWidth2) / 2;
            int gap = System.Math.Abs(word.Left - lastWord.Right);
            if (gap < (charWidth / 2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the snippet words after the last ZIP word when the ZIP precedes the city, and
        /// those before the first ZIP word otherwise. Returns an empty list when the ZIP word is
        /// not in this snippet.
        /// </summary>
        List<Word> GetCityWordsBlockMode(TextSnippet textSnippet, List<Word> zipWords)
        {
            List<Word> wordCollection = new List<Word>();
            if (this._zipCodePosition == ZIPCodePosition.LeftFromCityName)
            {
                Word lastWord = zipWords.Last();
                int indexOfLastWord = textSnippet.Words.IndexOf(lastWord);
                if (indexOfLastWord == -1)
                {
                    return wordCollection;
                }
                for (int i = indexOfLastWord + 1; i < textSnippet.Words.Count; i++)
                {
                    wordCollection.Add(textSnippet.Words[i]);
                }
            }
            else
            {
                Word lastWord = zipWords.First();
                int indexOfFirstword = textSnippet.Words.IndexOf(lastWord);
                if (indexOfFirstword == -1)
                {
                    return wordCollection;
                }
                for (int i = 0; i < indexOfFirstword; i++)
                {
                    wordCollection.Add(textSnippet.Words[i]);
                }
            }
            return wordCollection;
        }
        
        /// <summary>
        /// Stores one parent match over all candidate words, named with the FullText suffix, plus
        /// one child per subfield. Each match is added to the first word of its own word list, and
        /// all carry the method name that IsSnippetValid checks.
        /// </summary>
        void StoreAddressMatchResult(AddressCandidate candidate)
        {
            ContentLocatorMatch combinedMatch = new ContentLocatorMatch()
            {
                Words = candidate.AggregatedWords,
                LocatorName = String.Format("{0}.{1}", ContentLocatorName, _fullTextFieldName),
                LocatorMethod = _addressLocatorMethodName,
                Confidence = candidate.Confidence,
                Children = new List<ITextMatch>(candidate.FilledFieldCount),
                AllowMatchOverlap = AllowMatchOverlap,
                MatchOverlapPriority = MatchOverlapPriority,
            };
            combinedMatch.Words.First().AddContentLocatorMatch(combinedMatch);

            foreach (SubfieldMatch subfieldMatch in candidate.Subfields)
            {
                ContentLocatorMatch subfieldLocMatch = new ContentLocatorMatch()
                {
                    Words = subfieldMatch.Words,
                    LocatorName = String.Format("{0}.{1}", ContentLocatorName, subfieldMatch.Name),
                    LocatorMethod = _addressLocatorMethodName,
                    Confidence = subfieldMatch.Confidence,
                    Parent = combinedMatch,
                };
                subfieldMatch.Words.First().AddContentLocatorMatch(subfieldLocMatch);
                combinedMatch.Children.Add(subfieldLocMatch);
            }
        }

        List<AddressCandidate> FindZIPCodeAnchors(Paragraph paragraph)
        {
            List<AddressCandidate> candidates = new List<AddressCandidate>();
            foreach (Sentence sentence in paragraph.Sentences)
            {
                FindZIPCodeAnchors(sentence, candidates);
            }
            return candidates;
        }

        /// <summary>
        /// Applies every ZIP format without an error flag to the sentence text, pools the hits and
        /// removes overlaps. Each remaining text range is converted back to words through the
        /// offset map filled by GetTextFromSentence, and becomes a candidate with a ZIP subfield of
        /// confidence 1.
        /// </summary>
        void FindZIPCodeAnchors(Sentence sentence, List<AddressCandidate> candidates)
        {
            Dictionary<int, int> textToWordTokenIndexMap = new Dictionary<int, int>();
            string sentenceText = FormatLocator.GetTextFromSentence(sentence, textToWordTokenIndexMap);

            // Match the raw string by standard regexp
            List<SentenceMatchPosition> matchPosList = new List<SentenceMatchPosition>();
            foreach (ZIPCodeFormat zipcodeFormat in _zipCodeFormats)
            {
                if (zipcodeFormat.HasError)
                {
                    continue;
                }
                // Append to the given list.
                MatchSingleRegularExpression(sentenceText, zipcodeFormat, matchPosList);
            }

            // All ZIP code matches have been added into one list now. Check for excessive
            // ZIP matches. No ZIP must occupy a word range used another ZIP.
            RemoveOverlappingMatches(matchPosList);

            foreach (SentenceMatchPosition nextMatchPos in matchPosList)
            {
                // Convert the matched position to its associating words
                AddressCandidate candidate = new AddressCandidate(sentence.OwnerParagraph);
                List<TextItem> matchRange = FormatLocator.GetTextItemsFromOffset(nextMatchPos.StartPos,
                    nextMatchPos.StartPos + nextMatchPos.Length, textToWordTokenIndexMap, sentence);

                SubfieldMatch match = new SubfieldMatch(ZIPFieldName, matchRange, 1);
                candidate.ZipFieldIndex = candidate.Subfields.Count;
                candidate.Subfields.Add(match);
                // The snippet of the first ZIP word anchors this candidate's block-mode line
                // lookups.
                candidate.ZIPCitySnippet = matchRange[0].OwnerTextSnippet;
                candidates.Add(candidate);
            }
        }

        /// <summary>
        /// Sorts hits by start, longer first at equal starts, then drops every hit that starts
        /// inside the kept hit before it. Example: (0,5), (0,10), (3,5) and (12,5) sort to (0,10),
        /// (0,5), (3,5), (12,5). The two hits inside 0 to 10 are removed, leaving (0,10) and
        /// (12,5).
        /// </summary>
        void RemoveOverlappingMatches(List<SentenceMatchPosition> matchPosList)
        {
            if (matchPosList.Count <= 1)
            {
                // Nothing to do here.
                return;
            }

            // Sort by content position, then by text length.
            matchPosList.Sort(
                delegate(SentenceMatchPosition l, SentenceMatchPosition r)
                {
                    // Ties on start put the longer hit first, so the widest ZIP at a position
                    // survives.
                    int result = l.StartPos.CompareTo(r.StartPos);
                    if (result == 0)
                    {
                        result = r.Length.CompareTo(l.Length);
                    }
                    return result;
                });

            // Remove overlapping content
            int i = 0;
            while (i < matchPosList.Count - 1)
            {
                if (matchPosList[i].StartPos + matchPosList[i].Length > matchPosList[i + 1].StartPos)
                {
                    matchPosList.RemoveAt(i + 1);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Every regex hit is added with its index and length; overlaps are resolved afterwards.
        /// </summary>
        void MatchSingleRegularExpression(string sentenceText, ZIPCodeFormat zipCodeFormat,
            List<SentenceMatchPosition> matchPosList)
        {
            System.Text.RegularExpressions.MatchCollection matches =
                zipCodeFormat.GetRegExpression().Matches(sentenceText);
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                SentenceMatchPosition position = new SentenceMatchPosition();
                position.StartPos = match.Index;
                position.Length = match.Length;
                matchPosList.Add(position);
            }
        }

        #endregion

        #region Trainging

        /// <summary>
        /// Paragraphs with fewer than five words are not searched for sentence-style addresses.
        /// </summary>
        bool IsPossibleSentenceAddress(Paragraph paragraph)
        {
            if (paragraph.TotalWordCount < 5)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Block addresses need at least two lines, or three when a name is required, and a
        /// paragraph no wider than 40 percent of the page. Example: on a page 2000 units wide,
        /// paragraphs wider than 800 are skipped.
        /// </summary>
        bool IsPossibleBlockAddress(Paragraph paragraph)
        {
            // Skip short paragraphs
            int paragraphLineCount = paragraph.TotalLineCount;
            int minimumLineCount = 2;
            if (NeedAnyNames())
            {
                minimumLineCount = 3;
            }
            if (paragraphLineCount < minimumLineCount)
            {
                return false;
            }

            int pageWidth = paragraph.OwnerPage.PageWidth;
            if (paragraph.Width > (pageWidth * 0.40))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when either name field is required.
        /// </summary>
        bool NeedAnyNames()
        {
            return _firstNameField.IsFieldRequired || _lastNameField.IsFieldRequired;
        }

        #endregion

        #region Save and Load Properties

        /// <summary>
        /// Data Layout
        ///   UInt32  Magic (always 0xE9E9F013)
        ///   Int32   StorageVersion
        ///   Int32   Field Count, followed by the fields
        ///   Boolean findExactAddresses
        ///   Boolean findBlockStyleAddresses
        ///   Boolean findSentenceStyleAddresses
        ///   Int32   Count of ZIPCodeFormats, followed by the formats
        ///   Int32   ZIPCodePosition
        ///   Int32   StreetNumberPosition
        ///   Boolean ExpectStateName
        ///   String  AppliedTemplateName
        ///   String  Dictionary names (title, first name, last name, company name, company term, street term, state name)
        /// </summary>
        private const string _fullTextFieldName = "FullText";
        /// <summary>
        /// Placeholder put in place of tokens left out of a search, so word lists keep their
        /// positions. Searches never start at it.
        /// </summary>
        private const string _stopWord = "???";
        const int _version = 1;
        /// <summary>
        /// Written first by Save and checked first by Load, which rejects any other value.
        /// </summary>
        private const uint _magicHeader = 0xE9E9F013;

        public int StorageVersion
        {
            get { return _version; }
        }

        /// <summary>
        /// Writes the properties in the layout described above.
        /// </summary>
        public void Save(Stream outputStream)
        {
            if (outputStream == null)
            {
                throw new System.ArgumentNullException("outputStream");
            }

            internalSaveProperties(outputStream);
        }

        /// <summary>
        /// Fields, options and ZIP formats are written, using their own Save methods where they
        /// have them, in exactly the order Load reads them back.
        /// </summary>
        void internalSaveProperties(Stream stream)
        {
            using (BinaryWriter writer = new Alnonex.Gavia.NCBinaryWriter(stream, Encoding.UTF8, true))
            {
                // HEADER INFORMATION                
                writer.Write(_magicHeader);
                writer.Write(_version);

                // --- Saving Fields

                int fieldCount = _fields.Count;               // Int32 --> FieldCount
                writer.Write(fieldCount);

                for (int i = 0; i < fieldCount; i++)
                {
                    _fields[i].Save(writer);
                }

                // --- Saving Config
                writer.Write(_findExactAddresses);
                writer.Write(_findBlockStyleAddresses);
                writer.Write(_findSentenceStyleAddresses);

                // --- Saving ZIP Details =====================================================
                int zipCodeFormatCount = _zipCodeFormats.Count;
                writer.Write(zipCodeFormatCount);
                foreach (ZIPCodeFormat zipCodeFormat in _zipCodeFormats)
                {
                    zipCodeFormat.Save(writer);
                }

                writer.Write((int)_zipCodePosition);
                writer.Write((int)_streetNumberPosition);
                writer.Write(_expectStateName);
                // Null names are written as empty strings. After loading, unset dictionaries and
                // an unapplied template therefore read back as empty strings rather than null.
                writer.Write(_appliedTemplateName == null ? String.Empty : _appliedTemplateName);

                // Dictionaries
                writer.Write(_titleDictionary == null ? String.Empty : _titleDictionary);
                writer.Write(_firstNameDictionary == null ? String.Empty : _firstNameDictionary);
                writer.Write(_lastNameDictionary == null ? String.Empty : _lastNameDictionary);
                writer.Write(_companyNameDictionary == null ? String.Empty : _companyNameDictionary);
                writer.Write(_companyTermDictionary == null ? String.Empty : _companyTermDictionary);
                writer.Write(_streetTermDictionary == null ? String.Empty : _streetTermDictionary);
                writer.Write(_stateNameDictionary == null ? String.Empty : _stateNameDictionary);
            }
        }

        /// <summary>
        /// Read from the stream. This method throws exceptions if it fails.
        /// </summary>
        public void Load(Stream inputStream)
        {
            // Replaces all fields, options, formats and names from the stream, and throws on a
            // wrong header or version.
            if (inputStream == null)
            {
                throw new System.ArgumentNullException("inputStream");
            }

            internalLoadProperties(inputStream, false);
        }

        /// <summary>
        /// Returns the version read from the stream.
        /// </summary>
        int internalLoadProperties(Stream stream, bool isMergeMode)
        {
            int version;
            using (BinaryReader reader = new Alnonex.Gavia.NCBinaryReader(stream, Encoding.UTF8, true))
            {
                // HEADER INFORMATION

                uint valueMagicHeader = reader.ReadUInt32(); // UINT32 --> Magic Number
                if (valueMagicHeader != _magicHeader)
                {
                    throw new System.IO.InvalidDataException(String.Format(
                            "Wrong data header ({0}) for address locator detected.", valueMagicHeader));
                }

                version = reader.ReadInt32();         // UINT32 --> Version Number
                // Only the exact current version is accepted.
                if (version < _version || version > _version)
                {
                    throw new System.IO.InvalidDataException(String.Format("Invalid version ({0}) for address locator detected.", version));
                }

                // The field count comes from the stream, and the list is cleared before it is
                // refilled.
                int fieldCount = reader.ReadInt32();         // Int32 --> FieldCount
                _fields.Clear();
                for (int i = 0; i < fieldCount; i++)
                {
                    _fields.Add(new AddressLocatorField(reader, version));
                }
                // Field references are taken again by position, so the stream must hold at least
                // six fields in the default order.
                _titleField = _fields[0];
                _firstNameField = _fields[1];
                _lastNameField = _fields[2];
                _street1Field = _fields[3];
                _street2Field = _fields[4];
                _zipField = _fields[5];

                _findExactAddresses = reader.ReadBoolean();
                _findBlockStyleAddresses = reader.ReadBoolean();
                _findSentenceStyleAddresses = reader.ReadBoolean();

                int zipCodeFormatCount = reader.ReadInt32();
                _zipCodeFormats.Clear();
                for (int i = 0; i < zipCodeFormatCount; i++)
                {
                    ZIPCodeFormat format = new ZIPCodeFormat(reader, version);
                    _zipCodeFormats.Add(format);
                }

                // The enums are stored as Int32 and cast back as read.
                _zipCodePosition = (ZIPCodePosition)reader.ReadInt32();
                _streetNumberPosition = (StreetNumberPosition)reader.ReadInt32();
                _expectStateName = reader.ReadBoolean();

                _appliedTemplateName = reader.ReadString();

                // Dictionaries
                _titleDictionary = reader.ReadString();
                _firstNameDictionary = reader.ReadString();
                _lastNameDictionary = reader.ReadString();
                _companyNameDictionary = reader.ReadString();
                _companyTermDictionary = reader.ReadString();
                _streetTermDictionary = reader.ReadString();
                _stateNameDictionary = reader.ReadString();
            }
            return version;
        }

        #endregion

        #region Private State Members

        /// <summary>
        /// Set through the setters below. The database methods and the naming of matches depend on
        /// them.
        /// </summary>
        private Project _ownerProject;
        private DocumentType _ownerDocumentType;
        private ContentLocator _ownerContentLocator;

        // --------- Fields
        private List<AddressLocatorField> _fields; 
        private ReadOnlyCollection<AddressLocatorField> _readOnlyFields;

        // Local references for fields. Always in the order of the _fields list.
        // Do not change the DefaultFields initialization.
        private AddressLocatorField _titleField;
        private AddressLocatorField _firstNameField;
        private AddressLocatorField _lastNameField;
        private AddressLocatorField _street1Field;
        private AddressLocatorField _street2Field;
        private AddressLocatorField _zipField;

        // --------- Options

        private bool _findExactAddresses;
        private bool _findBlockStyleAddresses;
        private bool _findSentenceStyleAddresses;
        private List<AddressFormatTemplate> _addressTemplates;
        private string _appliedTemplateName;
        private ObservableCollection<ZIPCodeFormat> _zipCodeFormats;
        private ReadOnlyObservableCollection<ZIPCodeFormat> _zipCodeFormatsReadOnly;
        private ZIPCodePosition _zipCodePosition;
        private StreetNumberPosition _streetNumberPosition;
        private bool _expectStateName;
        
        private string _titleDictionary;
        private string _firstNameDictionary;
        private string _lastNameDictionary;
        private string _companyNameDictionary;
        private string _companyTermDictionary;
        private string _streetTermDictionary;
        private string _stateNameDictionary;

        // --------- Common Address DB
        private FuzzyDatabase _generalAddressDB;
        /// <summary>
        /// Raised while records are loaded into the fuzzy database. They decide whether street,
        /// state and name lookups query the database at all.
        /// </summary>
        private bool _dbHasStreet;
        private bool _dbHasState;
        private bool _dbHasFirstName;
        private bool _dbHasLastName;

        /// <summary>
        /// Column indices shared by CreateFuzzyRecordFromDBRecord and every query.
        /// </summary>
        private const int GENERAL_DB_ZIP_COLUMN = 0;
        private const int GENERAL_DB_CITY_COLUMN = 1;
        private const int GENERAL_DB_STREET_COLUMN = 2;
        private const int GENERAL_DB_STATE_COLUMN = 3;
        private const int GENERAL_DB_FIRSTNAME_COLUMN = 4;
        private const int GENERAL_DB_LASTNAME_COLUMN = 5;
        /// <summary>
        /// Characters that split stored values into words.
        /// </summary>
        private static char[] _addressSplitChars = new char[] {' ', '-', '(', ')', '/', '.', ','};
        /// <summary>
        /// External phrase ID that marks street term entries as Street2 words.
        /// </summary>
        private const string _Street2ID = "S2";
        #endregion

        /// <summary>
        /// Each setter casts its argument directly, so an object of the wrong type throws
        /// InvalidCastException.
        /// </summary>
        public void SetOwnerProject(object ownerProject)
        {
            _ownerProject = (Project)ownerProject;
        }

        public void SetOwnerDocumentType(object ownerDocumentType)
        {
            _ownerDocumentType = (DocumentType)ownerDocumentType;
        }

        public void SetOwnerContentLocator(object ownerContentLocator)
        {
            _ownerContentLocator = (ContentLocator)ownerContentLocator;
        }

        /// <summary>
        /// SupportsTraining is false, so no training takes place and the default value is returned.
        /// </summary>
        public TrainingResult Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback)
        {
            return default(TrainingResult);
        }

        /// <summary>
        /// Only a null subfield name runs an extraction; any other value does nothing.
        /// </summary>
        public void ExtractForTest(Document document, string subfieldToTest)
        {
            if (subfieldToTest == null)
            {
                Extract(document);
            }
        }

        /// <summary>
        /// Builds the fuzzy database on first use, then stores matches on the document's words.
        /// </summary>
        public void Extract(Document document)
        {
            InternalExtract(document);
        }

    }
}
