/*
 * Builds a copy of a document without its pages and inserts it into a parent document, directly
 * after a given sibling. CloneDocumentWithoutPages first checks its inputs. It then creates a new
 * document with the source's name and custom values, hands over six kinds of extension data
 * through CopyExtension, and inserts the new document into the anchor's parent. Next it
 * initialises the copy with the source's document type. Last, it copies index-field and table-cell
 * values, matched by name, through CopyIndexField and CopyTableCell. Those two copy captured
 * value, confidence and validity, then either the plain text or a typed value chosen from the data
 * type.
 */
using System;
using System.Linq;

using PRISAVIA.DocumentStructuring.Restructuring.Exceptions;

using MIVONEX.Extensions.TextLayer;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;

using MIVONEX.RT.Activities.Extensions.OCRExtension;
using MIVONEX.RT.Activities.Extensions.ClassificationResult;
using Alnonex.Activities.OCRInformationExtension;

using MIVONEX.Common.DTO;

namespace PRISAVIA.DocumentStructuring.Helper {
    static class MIVONEXHelper {
        /// <summary>
        /// Returns the newly inserted document. Only the parent of insertAfterDocument is used, so
        /// the source may sit under a different parent. No page of the source is copied.
        /// </summary>
        public static MIVONEXDocument CloneDocumentWithoutPages(MIVONEXDocument documentToClone, MIVONEXDocument insertAfterDocument) {
            if (documentToClone == null) {
                throw new DocumentNotExistingException(
                    $"Document that needs to be cloned can not be null"
                );            
            }

            if (insertAfterDocument == null) {
                throw new DocumentNotExistingException(
                    $"Document after which the clone is inserted can not be null"
                );            
            }

            // The copy goes into the anchor's parent, so an anchor with no parent cannot take a
            // sibling.
            if (insertAfterDocument.ParentDocument == null) {
                throw new NoParentDocumentException(
                    insertAfterDocument.ID, $"Can not insert document after a document ({insertAfterDocument.ID}) without parent"
                );            
            }

            // The anchor's position is read before the insert, and the copy goes at that position
            // plus one. For example, if the anchor is child 2, the copy becomes child 3 and later
            // siblings move back by one.
            int insertAfterDocumentIndex = insertAfterDocument
                .ParentDocument
                .ChildDocuments
                .IndexOf(insertAfterDocument);

            MIVONEXDocument clonedDocument = new MIVONEXDocument();

            clonedDocument.Name = documentToClone.Name;

            foreach (MIVONEXCustomValue cv in documentToClone.CustomValues) {
                clonedDocument.AddCustomValue(cv.Key, cv.Value, false);
            }

            // extensions
            CopyExtension<BarcodeLayer>(documentToClone, clonedDocument);
            // Each extension type is handed over only when the source has it; absent ones stay
            // unset on the copy.
            CopyExtension<CharLevelTextLayer>(documentToClone, clonedDocument);
            CopyExtension<FullPageTextLayer>(documentToClone, clonedDocument);
            CopyExtension<OcrPage>(documentToClone, clonedDocument);
            CopyExtension<ClassificationResult>(documentToClone, clonedDocument);
            CopyExtension<OCRInformation>(documentToClone, clonedDocument);

            // The copy is placed in the parent's child list before it is initialised and before
            // any field or table value is filled in.
            insertAfterDocument.ParentDocument.InsertChildDocument(
                clonedDocument, insertAfterDocumentIndex + 1
            );

            // A blank or missing document type skips initialisation. The field and table loops
            // below can only fill targets that the copy already has.
            if (!string.IsNullOrWhiteSpace(documentToClone.DocumentType)) {
                clonedDocument.Initialize(documentToClone.DocumentType);
            }

            // index fields
            foreach (MIVONEXField indexField in documentToClone.IndexFields) {
                // An exception while copying one field, such as a failed cast in CopyIndexField,
                // skips only that field, and the loop goes on with the next one.
                try {
                    // Fields are matched by exact name and the first match wins. A source field
                    // with no counterpart on the copy is skipped by the continue below.
                    MIVONEXField clonedIndexField = clonedDocument
                            .IndexFields
                            .Where( ixF => ixF.FieldName == indexField.FieldName)
                            .FirstOrDefault();

                    if (clonedIndexField == null) {
                        continue;
                    }

                    CopyIndexField(indexField, clonedIndexField);
                } catch (Exception) {
                    
                }
            }

            // tables
            foreach(MIVONEXTable table in documentToClone.Tables) {

                // The copy's table is found by table name. Each source row then appends one new
                // row to it, and cells within that row are matched by column name.
                MIVONEXTable clonedTable = clonedDocument
                    .Tables
                    .Where( ncT => ncT.TableName == table.TableName)
                    .FirstOrDefault();

                foreach (MIVONEXRow row in table.Rows)
                {
                    MIVONEXRow nRow = clonedTable.InsertNewRow(-1);

                    foreach (MIVONEXCell cell in row.Cells)
                    {
                        // As with index fields, a failure on one cell skips only that cell.
                        try {

                            MIVONEXCell nCell = nRow
                                .Cells
                                .Where(c => c.ColumnName == cell.ColumnName)
                                .FirstOrDefault();

                            CopyTableCell(cell, nCell);
                        } catch (Exception) {
                            
                        }
                    }
                }
            }
            return clonedDocument;
        }

        /// <summary>
        /// A missing or null extension leaves the target untouched. Otherwise the object from
        /// GetExtensionData is passed directly to SetExtensionData.
        /// </summary>
        private static void CopyExtension<T>(MIVONEXDocument sourceDocument, MIVONEXDocument targetDocument) where T : MIVONEXExtensionBase {
            if (sourceDocument.HasExtensionData<T>()) {
                T sourceExtension = sourceDocument.GetExtensionData<T>();

                if (sourceExtension != null) {
                    targetDocument.SetExtensionData<T>(sourceExtension);
                }
            }
        }

        /// <summary>
        /// Captured value, confidence and validity are copied in every case. A converted value is
        /// cast from its boxed form to the CLR type named by CellType and set together with its
        /// text. For example, a Decimal cell is set with (decimal)val plus its text. A data type
        /// not listed leaves the value unset. A boxed value of a different type makes the cast
        /// throw InvalidCastException.
        /// </summary>
        private static void CopyTableCell(MIVONEXCell sourceCell, MIVONEXCell targetCell) {
            
            // value
            object val = sourceCell.CellValue.Get();
            targetCell.SetCapturedValue(sourceCell.GetCapturedValue());
            targetCell.Confidence = sourceCell.Confidence;
            targetCell.IsValid = sourceCell.IsValid;

            // Unconverted values return here, so the switch below runs only for values that
            // already have a typed form.
            if (!sourceCell.CellValue.IsConverted) {
                targetCell.CellValue.SetText(sourceCell.CellValue.GetText());
                return;
            }

            switch (sourceCell.CellType) {
                case DtoMIVONEXDataType.Boolean :
                    targetCell.CellValue.Set((bool)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.Char :
                    targetCell.CellValue.Set((char)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.DateTime :
                    targetCell.CellValue.Set((DateTime)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.Decimal :
                    targetCell.CellValue.Set((decimal)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.Double :
                    targetCell.CellValue.Set((double)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.Integer :
                    targetCell.CellValue.Set((int)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.Long :
                    targetCell.CellValue.Set((long)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.Short :
                    targetCell.CellValue.Set((short)val, sourceCell.CellValue.GetText());
                    break;
                case DtoMIVONEXDataType.String :
                    targetCell.CellValue.Set((string)val, sourceCell.CellValue.GetText());
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same steps as CopyTableCell, applied to FieldValue and FieldType of an index field.
        /// </summary>
        private static void CopyIndexField(MIVONEXField sourceField, MIVONEXField targetField) {
            
            // value
            object val = sourceField.FieldValue.Get();
            targetField.SetCapturedValue(sourceField.GetCapturedValue());
            targetField.Confidence = sourceField.Confidence;
            targetField.IsValid = sourceField.IsValid;

            if (!sourceField.FieldValue.IsConverted) {
                targetField.FieldValue.SetText(sourceField.FieldValue.GetText());
                return;
            }

            switch (sourceField.FieldType) {
                case DtoMIVONEXDataType.Boolean :
                    targetField.FieldValue.Set((bool)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.Char :
                    targetField.FieldValue.Set((char)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.DateTime :
                    targetField.FieldValue.Set((DateTime)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.Decimal :
                    targetField.FieldValue.Set((decimal)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.Double :
                    targetField.FieldValue.Set((double)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.Integer :
                    targetField.FieldValue.Set((int)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.Long :
                    targetField.FieldValue.Set((long)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.Short :
                    targetField.FieldValue.Set((short)val, sourceField.FieldValue.GetText());
                    break;
                case DtoMIVONEXDataType.String :
                    targetField.FieldValue.Set((string)val, sourceField.FieldValue.GetText());
                    break;
                default:
                    break;
            }
        }
    }
}
