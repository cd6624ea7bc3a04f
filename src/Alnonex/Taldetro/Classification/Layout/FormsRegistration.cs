/*
 * Locates a classified page against the stored template of its document type and maps each
 * template zone onto the page. PerformFormsRegistration picks the top classification result and
 * its rotation, then builds a ThumbnailSet: the page is downscaled and deskewed, and the
 * template's projections and tile sizes are cached on the shared RegistrationZones object.
 * getCoarseShift finds a coarse shift and scale on the small projections. createTiles then opens
 * narrow search windows around that estimate on the large projections, and supressBadTiles
 * discards tiles that do not fit the common trend. The X and Y tile grid yields point shifts, and
 * interpolateBilinear uses them to move the four corners of every zone before they are scaled to
 * page pixels and rotated back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Alnonex.Taldetro.ImageProcessing;

namespace Alnonex.Taldetro.Classification.Layout
{
  internal class FormsRegistration
  {
    /// <summary>
    /// Upper limit for the thumbnail resolution; a template below 50 DPI keeps its own lower value.
    /// PerformFormsRegistration also uses it to decide when a page must be bitonal.
    /// </summary>
    private const double _defaultLargeThumbnailDPI = 50;

    
    /// <summary>
    /// Target tile length in mm, which sets how many tiles each axis gets (clamped to 4..12 in
    /// InitThumbnails).
    /// </summary>
    private const int _bestTileSize_mm = 35;
    
    /// <summary>
    /// Used both as the discrepancy passed to SetTilesSizesX/Y and as the outlier threshold in
    /// supressBadTiles; at 50 DPI it is 9 px (uint cast) or 10 px (rounded), respectively.
    /// </summary>
    private const int _maxDiscrepancy_mm = 5;

    
    private const double _mmPerInch = 25.4;

    
    /// <summary>
    /// Blank border given to the still projection; it also lets the page be up to 28 mm smaller
    /// than the template on each axis.
    /// </summary>
    private const int _stillimage_margin_mm = 14;
    
    /// <summary>
    /// Width of each tile's fine search window; at 50 DPI it is round(11.81) = 12 px, which becomes
    /// the maxShift argument of createTiles.
    /// </summary>
    private const int _tile_shift_mm = 6;
    
    private const int _minHalfTileSize_mm = 5;
    
    /// <summary>
    /// Builds one search window in still-projection coordinates for each template tile. The caller
    /// passes the 6 mm window as maxShift, the coarse shift (already at large scale) as inputShift
    /// and the coarse scale key as inputScalePercent. Tiles whose window cannot fit are left out,
    /// so list indexes need not match tilesSizes indexes.
    /// </summary>
    private static List<ProjectionTileData> createTiles(
      int movingSize, int stillSize, List<ProjectionTileSize> tilesSizes, int maxShift, int inputShift,
      int inputScalePercent, int margin)
    {
      var tiles = new List<ProjectionTileData>();
      // The term is 0 when inputScalePercent is 100; e.g. inputShift 20 and scale 105 give -20 +
      // ceil(21) = 1.
      int initialShift = -inputShift + (int)Math.Ceiling((double)inputShift * inputScalePercent / 100);
      foreach (ProjectionTileSize ts in tilesSizes)
      {
        // Integer arithmetic truncates: Start 40 with scale 5 gives 200/100 = 2.
        int shift = (int)(ts.Start * inputScalePercent / 100);
        int ss = margin + initialShift + ts.Start;
        // Example: margin 28, initialShift 0, Start 40, shift 2, maxShift 12 give ss 68 and a
        // window from 64 to 77, i.e. 13 positions.
        int ssStart = ss - maxShift / 2 + shift;
        int ssEnd = ss + maxShift / 2 + 1 + shift;
        var tile = new ProjectionTileData
                     {
                       StillTileCenter = ts.Center + margin,
                       StillShiftStart = ssStart,
                       StillShiftEnd = ssEnd,
                       MovingStart = ts.Start,
                       MovingEnd = ts.End,
                       InitialShift = initialShift + shift
                     };

        // Moves the start to 0 and pulls the end in by the same overflow, so the window shrinks
        // around its centre: start -3 and end 10 become 0 and 7.
        if (ssStart < 0)
        {
          tile.StillShiftStart = 0;
          tile.StillShiftEnd = ssEnd + ssStart;
        }

        // Pins the end to stillSize and moves the start down by the overflow, keeping the width:
        // start 92 and end 105 with stillSize 100 become 87 and 100. It uses the original ssStart,
        // so it replaces any start set by the branch above.
        if (ssEnd > stillSize)
        {
          tile.StillShiftEnd = stillSize;
          tile.StillShiftStart = ssStart - (ssEnd - stillSize);
        }

        // An inverted window means the tile cannot be searched at all.
        if (tile.StillShiftEnd >= tile.StillShiftStart)
          tiles.Add(tile);
      }

      return tiles;
    }

    /// <summary>
    /// Fits ResultShift ≈ diff*i + shift using medians, then marks every valid tile that lies more
    /// than threshold from that line as InvalidValue. With fewer than 4 tiles, or fewer than 3
    /// slopes, the list is left unchanged.
    /// </summary>
    private static void supressBadTiles(List<ProjectionTileData> tiles, int threshold)
    {
      if (tiles.Count < 4)
        return;

      var distances = new List<int>();
      int prevShift = tiles[0].ResultShift;
      int prevIx = 0;
      for (int i = 1; i < tiles.Count; i++)
      {
        ProjectionTileData td = tiles[i];
        if (td.ResultShift != ThumbnailProjection.InvalidValue)
        {
          // Slope per index step between neighbouring valid tiles, using truncating integer
          // division: shift 10 at index 0 and 16 at index 2 give 6/2 = 3.
          distances.Add((td.ResultShift - prevShift) / (i - prevIx));
          prevIx = i;
          prevShift = td.ResultShift;
        }
      }

      int len = distances.Count;
      if (len < 3)
        return;

      distances = distances.OrderBy(x => x).ToList();
      // Median slope; with an even count it is the upper of the two middle values.
      int diff = distances[len/2];
      var shifts = new List<int>(tiles.Count);
      for (int i = 0; i < tiles.Count; i++)
      {
        ProjectionTileData td = tiles[i];
        if (td.ResultShift!=ThumbnailProjection.InvalidValue)
          shifts.Add(td.ResultShift-i*diff);
      }

      len = shifts.Count;
      shifts = shifts.OrderBy(x => x).ToList();
      // Median intercept. len is at least 3 here because at least three valid tiles produced the
      // slopes.
      int shift = shifts[len/2];

      for (int i = 0; i < tiles.Count; i++)
      {
        if (tiles[i].ResultShift!=ThumbnailProjection.InvalidValue)
          if (Math.Abs(tiles[i].ResultShift-(diff*i+shift))>threshold)
            tiles[i].ResultShift = ThumbnailProjection.InvalidValue;
      }
    }

    /// <summary>
    /// Maps a rectangle given in the upright frame back onto the page as it was scanned, using that
    /// page's width and height. Quarter turns swap width and height. Example for Clockwise with
    /// pageHeight 2000: l 100, t 50, w 200, h 30 become left 50, top 1700, width 30, height 200.
    /// </summary>
    private static void correctZoneRotation(RotationType rotation, int pageWidth, int pageHeight, 
      ref int left, ref int top, ref int width, ref int height)
    {
      if (rotation == RotationType.NoRotation || rotation == RotationType.Unknown)
        return;

      int l = left;
      int t = top;
      int r = left + width;
      int b = top + height;

      switch (rotation)
      {
        case RotationType.Clockwise:
          left = t;
          top = pageHeight - r;
          width = b - t;
          height = r - l;
          break;

        case RotationType.Counterclockwise:
          left = pageWidth - b;
          top = l;
          width = b - t;
          height = r - l;
          break;

        case RotationType.Upsidedown:
          left = pageWidth - r;
          top = pageHeight - b;
          width = r - l;
          height = b - t;
          break;
      }
    }

    /// <summary>
    /// Keeps the physical size and changes the pixel count by truncation: 2550 px at 300 DPI to 50
    /// DPI gives 425 px.
    /// </summary>
    private static Image downsizeImage(Image image, double downsizeDPI)
    {
      int newWidth = (int)(image.Width * downsizeDPI / image.XResolution);
      int newHeight = (int)(image.Height * downsizeDPI / image.YResolution);
      return image.ScaleImage(newWidth, newHeight);
    }

    /// <summary>
    /// One registration point: a tile-grid crossing in template pixels, the shift to subtract
    /// there, and the match confidence on each axis. Distance is scratch space that each
    /// interpolation call overwrites before sorting.
    /// </summary>
    private class _PontShift 
    {
      public int PointX;
      public int PointY;
      public int ShiftX;
      public int ShiftY;
      public double ConfidenceX;
      public double ConfidenceY;
      internal double Distance;

      public double GetDistance(int x, int y)
      {
        return Math.Sqrt((PointX - x)*(PointX - x)+(PointY - y)*(PointY - y));
      }
    }

    /// <summary>
    /// A shift interpolated along one row of points, kept with that row's Y for the vertical pass.
    /// </summary>
    private class BilinearPoint 
    {
      public int PointY;
      public double ShiftX;
      public double ShiftY;
    }

    /// <summary>
    /// Moves the four zone corners (l top-left, r top-right, b bottom-left, a bottom-right) and
    /// returns their bounding box. The returned confidence is the lowest of the four corners, so
    /// one unsupported corner gives 0.
    /// </summary>
    private static double correctZoneCoordinates(
        ZoneRectangle registrationZone, List<_PontShift> pointShifts, out double left, out double top, out double right, out double bottom)
    {
      double cf1, cf2, cf3, cf4;
      var l = interpolateBilinear(registrationZone.Left, registrationZone.Top, pointShifts, out cf1);
      var r = interpolateBilinear(registrationZone.Left + registrationZone.Width, registrationZone.Top, pointShifts, out cf2);
      var b = interpolateBilinear(registrationZone.Left, registrationZone.Top + registrationZone.Height, pointShifts, out cf3);
      var a = interpolateBilinear(registrationZone.Left + registrationZone.Width, registrationZone.Top + registrationZone.Height, pointShifts, out cf4);
      left = Math.Min(l.X, b.X);
      top = Math.Min(l.Y, r.Y);
      right = Math.Max(r.X, a.X);
      bottom = Math.Max(b.Y, a.Y);
      return Math.Min(Math.Min(cf1, cf2), Math.Min(cf3, cf4));
    }
  
    private static Point findNearestNeighbour(int x, int y, 
      List<_PontShift> pointShifts, out double confidence)
    {
      double minDistance = System.Double.MaxValue;
      _PontShift minPoint = null;
      foreach (var ps in pointShifts) 
      {
        double dist = ps.GetDistance(x, y);
        if (minDistance>dist) 
        {
          minDistance = dist;
          minPoint = ps;
        }
      }
      Point resultPoint = new Point();
      if (minPoint==null) {
        resultPoint.X = x;
        resultPoint.Y = y;
        confidence = 0;
      } 
      else
      {
        resultPoint.X = x - minPoint.ShiftX;
        resultPoint.Y = y - minPoint.ShiftY;
        confidence = Math.Min(minPoint.ConfidenceX, minPoint.ConfidenceY);
      }
      return resultPoint;
    }

    private static Point interpolateByDistance(int x, int y, 
      List<_PontShift> pointShifts, out double confidence)
    {
      foreach (var ps in pointShifts) {
        ps.Distance = ps.GetDistance(x, y);
      }

      pointShifts = 
        pointShifts.OrderBy(p => p.Distance).Take(10).ToList();

      int count = pointShifts.Count;

      var shiftColX = new List<double>();
      var shiftColY = new List<double>();

      for (int ix4 = 0; ix4 < count; ix4++) {
      for (int ix3 = ix4+1; ix3 < count; ix3++) {
      for (int ix2 = ix3+1; ix2 < count; ix2++) {
      for (int ix1 = ix2+1; ix1 < count; ix1++) {
      var ps1 = pointShifts[ix1];
      var ps2 = pointShifts[ix2];
      var ps3 = pointShifts[ix3];
      var ps4 = pointShifts[ix4];
      double weightSum = 0;
      double shiftSumX = 0;
      double shiftSumY = 0;

      double weight = 1/ps1.Distance/ps1.Distance;
      shiftSumX += ps1.ShiftX*weight;
      shiftSumY += ps1.ShiftY*weight;
      weightSum += weight;

      weight = 1/ps2.Distance/ps2.Distance;
      shiftSumX += ps2.ShiftX*weight;
      shiftSumY += ps2.ShiftY*weight;
      weightSum += weight;

      weight = 1/ps3.Distance/ps3.Distance;
      shiftSumX += ps3.ShiftX*weight;
      shiftSumY += ps3.ShiftY*weight;
      weightSum += weight;

      weight = 1/ps4.Distance/ps4.Distance;
      shiftSumX += ps4.ShiftX*weight;
      shiftSumY += ps4.ShiftY*weight;
      weightSum += weight;

      shiftColX.Add(shiftSumX/weightSum);
      shiftColY.Add(shiftSumY/weightSum);

      }}}}

      Point resultPoint = new Point();
      count = shiftColX.Count;
      if (count>0) {
        var shiftXSorted = shiftColX.OrderBy(a => a).ToList();
        var shiftYSorted = shiftColY.OrderBy(a => a).ToList();
        int middleIndex = count/2;
        double shiftX = shiftXSorted[middleIndex];
        double shiftY = shiftYSorted[middleIndex];
        resultPoint.X = x - shiftX;
        resultPoint.Y = y - shiftY;
        confidence = (pointShifts.Average(p => p.ConfidenceX) + pointShifts.Average(p => p.ConfidenceY))/2;
      } else {
        resultPoint.X = x;
        resultPoint.Y = y;
        confidence = 0;
      }

      return resultPoint;
    }

    /// <summary>
    /// Two-pass interpolation over the 10 nearest points. Each pair on the same row gives a shift
    /// at x, and each pair of those row values at different heights gives a shift at y; the median
    /// of all results is used. Weights go negative outside a pair, so positions beyond the points
    /// are extrapolated. With too few usable pairs, (x, y) is returned unchanged with confidence 0.
    /// </summary>
    private static Point interpolateBilinear(int x, int y, 
      List<_PontShift> pointShifts, out double confidence)
    {
      Point resultPoint = new Point();
      resultPoint.X = x;
      resultPoint.Y = y;
      confidence = 0;

      foreach (var ps in pointShifts) {
        ps.Distance = ps.GetDistance(x, y);
      }
      // Reassigning the parameter leaves the caller's list order alone, but the Distance fields
      // were written on the caller's objects.
      pointShifts = 
        pointShifts.OrderBy(p => p.Distance).Take(10).ToList();

      int count = pointShifts.Count;
      var bps = new List<BilinearPoint>();

      for (int ix1 = 0; ix1 < count-1; ix1++) {
        _PontShift ps1 = pointShifts[ix1];
        for (int ix2 = ix1+1; ix2 < count; ix2++) {
          _PontShift ps2 = pointShifts[ix2];
      
          // Exact equality works because every point from the same Y tile gets the same rounded
          // PointY.
          if (ps1.PointY == ps2.PointY) {
            int startIndex, endIndex;
            double shiftXStart, shiftXEnd;
            double shiftYStart, shiftYEnd;
            if (ps1.PointX<ps2.PointX) 
            {
              startIndex = ps1.PointX;
              endIndex = ps2.PointX;
              shiftXStart = ps1.ShiftX;
              shiftXEnd = ps2.ShiftX;
              shiftYStart = ps1.ShiftY;
              shiftYEnd = ps2.ShiftY;
            } 
            else 
            {
              startIndex = ps2.PointX;
              endIndex = ps1.PointX;
              shiftXStart = ps2.ShiftX;
              shiftXEnd = ps1.ShiftX;
              shiftYStart = ps2.ShiftY;
              shiftYEnd = ps1.ShiftY;
            }
            int len = endIndex-startIndex;
            if (len==0)
              continue;

            var bp = new BilinearPoint();
            bp.PointY = ps1.PointY;
            // Example: shift 4 at x 100 and 8 at x 300 give, at x 150, 4*150/200 + 8*50/200 = 3 +
            // 2 = 5.
            bp.ShiftX = shiftXStart*(endIndex-x)/len
                + shiftXEnd*(x-startIndex)/len;
            bp.ShiftY = shiftYStart*(endIndex-x)/len
                + shiftYEnd*(x-startIndex)/len;

            bps.Add(bp);
          }
        }
      }

      count = bps.Count;
      if (count<2)
        return resultPoint;

      var colShiftX = new List<double>();
      var colShiftY = new List<double>();

      // Sorting by row puts st at or above en, so len is never negative; points on the same row
      // give 0 and are skipped.
      bps = bps.OrderBy(v => v.PointY).ToList();
      for (int ix1 = 0; ix1 < count-1; ix1++) {
        var bp1 = bps[ix1];
        for (int ix2 = ix1+1; ix2 < count; ix2++) {
          var bp2 = bps[ix2];
          int st = bp1.PointY;
          int en = bp2.PointY;
          double shiftXSt = bp1.ShiftX;
          double shiftXEn = bp2.ShiftX;
          double shiftYSt = bp1.ShiftY;
          double shiftYEn = bp2.ShiftY;
          int len = en-st;
          if (len==0)
            continue;

          colShiftX.Add(shiftXSt*(en-y)/len + shiftXEn*(y-st)/len);
          colShiftY.Add(shiftYSt*(en-y)/len + shiftYEn*(y-st)/len);
        }
      }

      count = colShiftX.Count;
      // One vertical estimate alone is also rejected.
      if (count<2)
        return resultPoint;

      var sortedShiftX = colShiftX.OrderBy(f => f).ToList();
      var sortedShiftY = colShiftY.OrderBy(f => f).ToList();
      
      // X and Y are sorted independently, so the chosen pair may come from different point
      // combinations.
      int middleIndex = count/2;
      double bestShiftX = sortedShiftX[middleIndex];
      double bestShiftY = sortedShiftY[middleIndex];

      resultPoint.X = x - bestShiftX;
      resultPoint.Y = y - bestShiftY;
      // Confidence comes only from the nearest point, pointShifts[0] after the sort.
      confidence = Math.Min(pointShifts[0].ConfidenceX, pointShifts[0].ConfidenceY);
      return resultPoint;
    }

    /// <summary>
    /// Obtains initial shift values
    /// </summary>
    private static void getCoarseShift(ThumbnailSet ts, out int bestShiftX, out int bestShiftY, out int bestScaleX, out int bestScaleY) {

      // Tries every scale's small moving projection against the small still projection and keeps
      // the best X and the best Y separately, so the two axes may use different scale keys. If
      // every scale is skipped, all outputs stay 0.
      ThumbnailProjection stillPrj = ts.StillProjectionSmall;

      double bestFXscore = double.MinValue;
      double bestFYscore = double.MinValue;
      bestShiftX = 0;
      bestShiftY = 0;
      bestScaleX = 0;
      bestScaleY = 0;

      foreach (var pair in ts.MovingProjectionsSmall) 
      {
        ThumbnailProjection movingPrjX = pair.Value;

        // Slack on the tighter side of the margin; a negative value means the template is too
        // large for that scale.
        int maxShiftX = Math.Min(stillPrj.MarginLeft, stillPrj.WidthTotal - movingPrjX.Width - stillPrj.MarginLeft);
        int maxShiftY = Math.Min(stillPrj.MarginTop, stillPrj.HeightTotal - movingPrjX.Height - stillPrj.MarginTop);

        if (maxShiftX<0 || maxShiftY<0)
          continue;

        // Search window centred on the margin, from MarginLeft - maxShiftX to MarginLeft +
        // maxShiftX.
        ProjectionTileData tileX = new ProjectionTileData(){
          StillShiftStart = stillPrj.MarginLeft-maxShiftX,
          StillShiftEnd = stillPrj.MarginLeft+maxShiftX,
          MovingStart = 0, MovingEnd = movingPrjX.Width,
          StillTileCenter = stillPrj.WidthTotal/2
        };

        ProjectionTileData tileY = new ProjectionTileData(){
          StillShiftStart = stillPrj.MarginTop-maxShiftY,
          StillShiftEnd = stillPrj.MarginTop+maxShiftY,
          MovingStart = 0, MovingEnd = movingPrjX.Height,
          StillTileCenter = stillPrj.HeightTotal/2
        };

        stillPrj.MatchX(movingPrjX, new List<ProjectionTileData>{tileX});
        stillPrj.MatchY(movingPrjX, new List<ProjectionTileData>{tileY});

        double confidenceX = tileX.ResultConfidence;
        double confidenceY = tileY.ResultConfidence;

        //Add glags value to ensure getting shifts with less stretching
        double fXscore = confidenceX + confidenceY*confidenceY*0.04;
        // Example: confidenceX 0.8 and confidenceY 0.5 give fXscore 0.8 + 0.25*0.04 = 0.81.
        double fYscore = confidenceY + confidenceX*confidenceX*0.04;

        // The strict comparison keeps the earlier dictionary entry on a tie.
        if (bestFXscore<fXscore)
        {
          bestFXscore = fXscore;
          bestShiftX = tileX.ResultShift;
          bestScaleX = pair.Key;
        }
        if (bestFYscore<fYscore)
          {
          bestFYscore = fYscore;
          bestShiftY = tileY.ResultShift;
          bestScaleY = pair.Key;
        }
      }
    }
    
    /// <summary>
    /// Per-page working data; the fields are set only when InitThumbnails returns true, and all
    /// projections share the thumbnail DPI in LargeThumbnailDPI.
    /// </summary>
    private class ThumbnailSet {
      #region members
      public double LargeThumbnailDPI;

      public ThumbnailProjection StillProjectionLarge;
      public ThumbnailProjection StillProjectionSmall;

      public ThumbnailProjection MovingProjectionLarge;
      public Dictionary<int, ThumbnailProjection> MovingProjectionsSmall;
      
      public Image StillThumbnailLarge;
      public Image StillThumbnailLargeRotated;
      public double StillImageAngle;
      
      /// <summary>
      /// Still-projection margin in large-thumbnail pixels, 28 at 50 DPI.
      /// </summary>
      public int MarginXLarge;
      public int MarginYLarge;

      public List<ProjectionTileSize> TileSizesX;
      public List<ProjectionTileSize> TileSizesY;

      /// <summary>
      /// The small projections are half the size of the large ones, so small-scale shifts are
      /// doubled before fine matching.
      /// </summary>
      private const int _downFactor = 2;
      #endregion

      public int DownFactor { get { return _downFactor; }}

      #region methods

      /// <summary>
      /// Returns false when the page is too small for the template. Otherwise it fills the template
      /// cache if needed, then builds the deskewed still thumbnail and its large and small
      /// projections.
      /// </summary>
      public bool InitThumbnails(Image pageImage, RegistrationZones formsRegistration,
                                 RotationType rotation)
      {
        Image zoneImage = formsRegistration.Image;
        double zoneSizeXmm = zoneImage.Width*_mmPerInch/zoneImage.XResolution;
        double zoneSizeYmm = zoneImage.Height*_mmPerInch/zoneImage.YResolution;

        double pageSizeXmm;
        double pageSizeYmm;

		    // After a quarter turn the scan's width is the page height, so the sizes are compared
		    // in template orientation.
		    if (rotation==RotationType.Clockwise || rotation==RotationType.Counterclockwise)
      {
        pageSizeYmm = pageImage.Width*_mmPerInch/pageImage.XResolution;
        pageSizeXmm = pageImage.Height*_mmPerInch/pageImage.YResolution;
      }
      else
      {
        pageSizeXmm = pageImage.Width * _mmPerInch / pageImage.XResolution;
        pageSizeYmm = pageImage.Height * _mmPerInch / pageImage.YResolution;
      }

        // Example: a 216 mm template and a 185 mm page give 185 + 28 = 213 < 216, so registration
        // is abandoned.
        if (pageSizeXmm + 2 * _stillimage_margin_mm < zoneSizeXmm ||
            pageSizeYmm + 2 * _stillimage_margin_mm < zoneSizeYmm)
          return false;

        double targetDPI = Math.Min(zoneImage.XResolution, zoneImage.YResolution);
        if (targetDPI > _defaultLargeThumbnailDPI)
          targetDPI = _defaultLargeThumbnailDPI;

        // Read first without the lock; the lock is taken only when something is missing, and the
        // values are read again inside it because another thread may have filled them.
        MovingProjectionLarge = formsRegistration.GetLargeProjection();
        MovingProjectionsSmall = formsRegistration.GetSmallProjections();
        TileSizesX = formsRegistration.GetTilesSizesX();
        TileSizesY = formsRegistration.GetTilesSizesY();

        // In case of parallel processing with shared zones we should get thumbnails in thread safe way
        if (MovingProjectionLarge == null || MovingProjectionsSmall == null || TileSizesX == null || TileSizesY == null)
        {
          lock (formsRegistration)
          {
            MovingProjectionLarge = formsRegistration.GetLargeProjection();
            MovingProjectionsSmall = formsRegistration.GetSmallProjections();
            TileSizesX = formsRegistration.GetTilesSizesX();
            TileSizesY = formsRegistration.GetTilesSizesY();

            if (MovingProjectionLarge == null)
            {
              Image scaledImage = downsizeImage(zoneImage, targetDPI);
              double skewAngle = ThumbnailProjection.DetectSkewAngle(scaledImage);
              formsRegistration.ImageSkewAngle = skewAngle;

              MovingProjectionLarge = formsRegistration.SetLargeProjection(scaledImage, 0, 0);
              MovingProjectionsSmall = formsRegistration.SetSmallProjections(MovingProjectionLarge);

              // Example: 425 px at 50 DPI is 215.9 mm, and 215.9/35 = 6.17 gives 6 tiles.
              uint tileMaxX = (uint)((MovingProjectionLarge.Width * _mmPerInch / targetDPI) / _bestTileSize_mm);
              tileMaxX = Math.Min(Math.Max(tileMaxX, 4), 12);
              TileSizesX = formsRegistration.SetTilesSizesX(MovingProjectionLarge, tileMaxX, (uint)(targetDPI * _maxDiscrepancy_mm / _mmPerInch));

              uint tileMaxY = (uint)((MovingProjectionLarge.Height * _mmPerInch / targetDPI) / _bestTileSize_mm);
              tileMaxY = Math.Min(Math.Max(tileMaxY, 4), 12);
              TileSizesY = formsRegistration.SetTilesSizesY(MovingProjectionLarge, tileMaxY, (uint)(targetDPI * _maxDiscrepancy_mm / _mmPerInch));
            }
          }
        }

        // The page is brought to the template's thumbnail DPI and turned upright, so both
        // projections share one scale and orientation.
        Image stillImage = downsizeImage(pageImage, targetDPI);
        stillImage = stillImage.Rotate(rotation);

        Image outScaledImageRotated = stillImage;
        // Only the skew relative to the template is corrected. The angle is converted to degrees
        // for Rotate, so rotating by it both ways cancels.
        double stillSkewAngle = ThumbnailProjection.DetectSkewAngle(stillImage);
        stillSkewAngle -= formsRegistration.ImageSkewAngle;

        // With no relative skew, the rotated and unrotated thumbnails are the same object, and the
        // margin deltas below are 0.
        if (stillSkewAngle!=0) {
          outScaledImageRotated = stillImage.Rotate(-stillSkewAngle*180/Math.PI);
        }

        // calculate margin 14mm in dpi
        int marginX = (int)Math.Round((_stillimage_margin_mm * targetDPI / _mmPerInch));
        // Same formula as marginX because both axes use one DPI: 14*50/25.4 = 27.56 rounds to 28.
        int marginY = (int)Math.Round((_stillimage_margin_mm * targetDPI / _mmPerInch));

        ThumbnailProjection largeProj = new ThumbnailProjection(marginX, marginY,
          outScaledImageRotated);

        // Example: widest small template 220 px and still width 400 px give 1 + (220 - 200) = 21;
        // the small margin is then max(21, 28/2) = 21.
        int maxShiftX = 1+(MovingProjectionsSmall.Max(x => x.Value.Width) - largeProj.Width/DownFactor);
        int maxShiftY = 1+(MovingProjectionsSmall.Max(y => y.Value.Height) - largeProj.Height/DownFactor);

        int sz1 = Math.Max(maxShiftX, marginX/DownFactor);
        int sz2 = Math.Max(maxShiftY, marginY/DownFactor);
        ThumbnailProjection smallProj = new ThumbnailProjection(sz1, sz2);

        // The small projection is the large one halved, with the margins computed above.
        smallProj.DownscaleProjection(largeProj, largeProj.Width / DownFactor, largeProj.Height / DownFactor);

        // Fields are assigned only after every step succeeded, so a false return leaves the set
        // unused.
        StillImageAngle = stillSkewAngle;
        MarginXLarge = marginX;
        MarginYLarge = marginY;
        StillThumbnailLarge = stillImage;
        StillThumbnailLargeRotated = outScaledImageRotated;
        LargeThumbnailDPI = targetDPI;

        StillProjectionLarge = largeProj;
        StillProjectionSmall = smallProj;

        return true;
      }

      #endregion
    }
    
    /// <summary>
    /// Returns null when no result clears the threshold, no zones exist for the document type, the
    /// page is too small, the coarse shift is invalid or no tile pair matched. Otherwise each zone
    /// is reported both as stored and as corrected.
    /// </summary>
    public static FormsRegistrationFeatureHighlighting PerformFormsRegistration(ClassificationResult vcresult, Image pageImage, 
      double formsRegistrationInputThreshold, List<RegistrationZones> registrationZones) {

      if (vcresult==null)
        throw new ArgumentNullException("vcresult");
      if (registrationZones==null)
        throw new ArgumentNullException("registrationZones");
      if (pageImage==null)
        throw new ArgumentNullException("pageImage");
      // Non-bitonal pages pass only when one resolution is at most 49 DPI.
      if (pageImage.PixelFormat.BitsPerPixel>1 && Math.Min(pageImage.XResolution, pageImage.YResolution)>_defaultLargeThumbnailDPI-1)
        throw new ArgumentException("pageImage must be bitonal");
      if (pageImage.XResolution<=0 || pageImage.YResolution<=0)
        throw new ArgumentException("pageImage has invalid resolution");

      // Only the best-ranked classification result is considered.
      ClassificationResultItem classificationResult = 
        vcresult.GetSortedResults().FirstOrDefault();
      
      if (classificationResult==null)
        return null;

      if (classificationResult.Confidence < formsRegistrationInputThreshold)
        return null;

      // The flags are tested in order (CW, CCW, upside down), and the first match wins.
      RotationType rotation = RotationType.NoRotation;
      if (classificationResult.ClassificationStatus.HasFlag(ClassificationStatus.Rotation90CW))
        rotation = RotationType.Clockwise;
      else if (classificationResult.ClassificationStatus.HasFlag(ClassificationStatus.Rotation90CCW))
        rotation = RotationType.Counterclockwise;
      else if (classificationResult.ClassificationStatus.HasFlag(ClassificationStatus.RotationUpsideDown))
        rotation = RotationType.Upsidedown;

      // The first zone set whose DocTypeID matches is used.
      var registration = registrationZones.Where(x=>x.DocTypeID==classificationResult.DocumentTypeId).FirstOrDefault();
      if (registration==null)
        return null;

      var thumbnailSet = new ThumbnailSet();
      if (!thumbnailSet.InitThumbnails(pageImage, registration, rotation))
        return null;

      int coarseShiftX, coarseShiftY, coarseScaleX, coarseScaleY;
      getCoarseShift(thumbnailSet, out coarseShiftX, out coarseShiftY, out coarseScaleX, out coarseScaleY);

      if (coarseShiftX==ThumbnailProjection.InvalidValue || coarseShiftY==ThumbnailProjection.InvalidValue)
        return null;

      // 6 mm at 50 DPI is 12 px, giving 13-position windows in createTiles.
      int inputShift = (int)Math.Round(_tile_shift_mm * thumbnailSet.LargeThumbnailDPI / _mmPerInch);

      // The coarse shift is doubled because it was measured on the half-size projections.
      List<ProjectionTileData> tilesX = createTiles(
          thumbnailSet.MovingProjectionLarge.Width, thumbnailSet.StillProjectionLarge.WidthTotal, 
          thumbnailSet.TileSizesX, inputShift,
          coarseShiftX * thumbnailSet.DownFactor, coarseScaleX, thumbnailSet.MarginXLarge);

      List<ProjectionTileData> tilesY = createTiles(
          thumbnailSet.MovingProjectionLarge.Height, thumbnailSet.StillProjectionLarge.HeightTotal, 
          thumbnailSet.TileSizesY, inputShift,
          coarseShiftY * thumbnailSet.DownFactor, coarseScaleY, thumbnailSet.MarginYLarge);

      // Results are read back from the tile objects (ResultShift, ResultConfidence) afterwards.
      thumbnailSet.StillProjectionLarge.MatchX(thumbnailSet.MovingProjectionLarge, tilesX);
      thumbnailSet.StillProjectionLarge.MatchY(thumbnailSet.MovingProjectionLarge, tilesY);

      // 5 mm at 50 DPI rounds to 10 px.
      int threshAbsDiff = (int)Math.Round(_maxDiscrepancy_mm * thumbnailSet.LargeThumbnailDPI / _mmPerInch);
      supressBadTiles(tilesX, threshAbsDiff);
      supressBadTiles(tilesY, threshAbsDiff);

      var points = new List<_PontShift>();

      // Each grid crossing is rotated by the still skew about the centre of the deskewed
      // thumbnail, so the shift can include the rotation offset.
      double ssina = Math.Sin(thumbnailSet.StillImageAngle);
      double scosa = Math.Cos(thumbnailSet.StillImageAngle);
      double stillCX = thumbnailSet.StillThumbnailLargeRotated.Width / 2.0;
      double stillCY = thumbnailSet.StillThumbnailLargeRotated.Height / 2.0;
      // Half of the size difference between the deskewed and unrotated thumbnails, applied as an
      // offset to the shifts.
      double stillMarginDX = (thumbnailSet.StillThumbnailLargeRotated.Width - thumbnailSet.StillThumbnailLarge.Width)/2.0;
      double stillMarginDY = (thumbnailSet.StillThumbnailLargeRotated.Height - thumbnailSet.StillThumbnailLarge.Height)/2.0;

      // Thumbnail-to-template pixel ratio: a 300 DPI template over a 50 DPI thumbnail gives 6.
      double zoneRegoDPI = registration.Image.XResolution / thumbnailSet.LargeThumbnailDPI;
      double zoneRegoDPIY = registration.Image.YResolution / thumbnailSet.LargeThumbnailDPI;
      
      //find registration points
      for (int y = 0; y<tilesY.Count;y++) {
        var tileY = tilesY[y];
        if (tileY.ResultShift==ThumbnailProjection.InvalidValue)
          continue;
        for (int x = 0; x<tilesX.Count;x++) {
          var tileX = tilesX[x];
          if (tileX.ResultShift==ThumbnailProjection.InvalidValue)
            continue;
          // Standard 2D rotation of (StillTileCenter of X tile, StillTileCenter of Y tile) about
          // (stillCX, stillCY).
          double pointModifiedLargeX = stillCX + (tileX.StillTileCenter - stillCX) * scosa
             - (tileY.StillTileCenter - stillCY) * ssina;
          double pointModifiedLargeY = stillCY + (tileX.StillTileCenter - stillCX) * ssina
             + (tileY.StillTileCenter - stillCY) * scosa;

          // Tile shift plus margin offset plus the displacement the skew correction caused at this
          // point.
          double shiftLargeXinterpolated = tileX.ResultShift+stillMarginDX+(tileX.StillTileCenter - pointModifiedLargeX);
          double shiftLargeYinterpolated = tileY.ResultShift+stillMarginDY+(tileY.StillTileCenter - pointModifiedLargeY);
          
          var pointShift = new _PontShift();
          // Scaled to template pixels; every point from the same Y tile shares this PointY, which
          // the row pairing in interpolateBilinear depends on.
          pointShift.PointX = (int)Math.Round(tileX.StillTileCenter * zoneRegoDPI);
          pointShift.PointY = (int)Math.Round(tileY.StillTileCenter * zoneRegoDPIY);
          pointShift.ShiftX = (int)Math.Round(shiftLargeXinterpolated*zoneRegoDPI);
          pointShift.ShiftY = (int)Math.Round(shiftLargeYinterpolated*zoneRegoDPIY);
          pointShift.ConfidenceX = tileX.ResultConfidence;
          pointShift.ConfidenceY = tileY.ResultConfidence;
          points.Add(pointShift);
        }
      }

      // Without points, interpolation would leave every zone unmoved with confidence 0.
      if (points.Count==0)
        return null;

      var resultFeatures = new FormsRegistrationFeatureHighlighting();
      // Template-to-page pixel ratio: a 300 DPI page over a 200 DPI template gives 1.5.
      double fieldConvToPageX = pageImage.XResolution / registration.Image.XResolution;
      double fieldConvToPageY = pageImage.YResolution / registration.Image.YResolution;

      double left, top, right, bottom;
      foreach (var zone in registration.Zones) {
        // The corrected box is in template pixels; it is scaled to page pixels and then rotated
        // back to the scan orientation.
        double minconf = correctZoneCoordinates(zone, points, out left, out top, out right, out bottom);
        
        int pageLeft = (int)Math.Round(left*fieldConvToPageX);
        int pageTop = (int)Math.Round(top*fieldConvToPageY);
        int pageWidth = (int)Math.Round((right-left)*fieldConvToPageX);
        int pageHeight = (int)Math.Round((bottom-top)*fieldConvToPageY);

        correctZoneRotation(rotation, pageImage.Width, pageImage.Height,
          ref pageLeft, ref pageTop, ref pageWidth, ref pageHeight);

        // The uncorrected zone goes through the same scaling and rotation, so both rectangles are
        // in page coordinates.
        int fieldLeft = (int)Math.Round(zone.Left*fieldConvToPageX);
        int fieldTop = (int)Math.Round(zone.Top*fieldConvToPageY);
        int fieldWidth = (int)Math.Round(zone.Width*fieldConvToPageX);
        int fieldHeight = (int)Math.Round(zone.Height*fieldConvToPageY);

        correctZoneRotation(rotation, pageImage.Width, pageImage.Height,
          ref fieldLeft, ref fieldTop, ref fieldWidth, ref fieldHeight);

        // The skew is reported in degrees together with the lowest corner confidence.
        resultFeatures.AddFeature(
          new FormsRegistrationFeature(fieldLeft, fieldTop, fieldWidth, fieldHeight, pageLeft, pageTop, pageWidth, pageHeight, 
                                       zone.Description, classificationResult.DocumentTypeId, rotation, 
                                       (180.0*thumbnailSet.StillImageAngle)/Math.PI, minconf));
      }

      return resultFeatures;
    }
  }
}
