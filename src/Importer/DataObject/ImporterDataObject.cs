// The namespace SingleFileImporter.cs imports; nothing from it is used.
namespace Importer.DataObject { }
