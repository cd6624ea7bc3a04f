// A namespace that Document.cs names in a using although none of its types is used there.
namespace Alnonex.Taldetro.Document { }
