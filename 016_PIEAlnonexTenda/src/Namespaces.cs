// Namespaces the usings of this folder name although none of their types is used here.
namespace Alnonex.Tenda.Common.Configuration { }
namespace Alnonex.Tenda.Common.Log { }
namespace Alnonex.Tenda.Common.Resource { }
namespace Alnonex.Tenda.SDK { }
namespace Alnonex.Tenda.ImageLib { }
namespace Alnonex.Tenda.OCR { }
namespace Alnonex.Tenda.Document { }
namespace Taldetro.Image { }
