// Namespaces that using lines name but that hold nothing the code uses.
namespace Alnonex.Taldetro.Document { }
namespace Alnonex.Gavia.Annotation { }
namespace Alnonex.Taldetro.ImageProcessing.BitmapBuffer { }
namespace Taldetro.DAL.DB.DataTypes { }
namespace Taldetro.OCR.Font { }
namespace Taldetro.Common.Exceptions { }
namespace Alnonex.Tenda.Common.Configuration { }
namespace Alnonex.Tenda.Common.Log { }
namespace Alnonex.Tenda.Common.Resource { }
namespace Alnonex.Tenda.SDK { }
namespace Alnonex.Tenda.ImageLib { }
namespace Alnonex.Tenda.OCR { }
namespace Alnonex.Tenda.Document { }
namespace Taldetro.Image { }
