// The tests call the barcode engine behind the licence check (Detector.Run on a DIB from CommonFunctions.BitmapToDib).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Enterprise.Tests")]
