// Namespaces that 010 files name in using lines but that hold nothing the code uses.
namespace Alnonex.Gavia.Annotation { }
namespace Alnonex.Taldetro.ImageProcessing.BitmapBuffer { }
namespace Taldetro.DAL.DB.DataTypes { }
namespace Taldetro.OCR.Font { }
namespace Taldetro.Common.Exceptions { }
