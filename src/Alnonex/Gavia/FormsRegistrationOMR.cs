/*
 * For each cluster of training pages, the first page is the reference and every other page is
 * checked against it. Only when a test page has an OMR zone with no overlapping same-named
 * reference zone does the code do more: it trains a forms-registration project in memory from the
 * test page's zones and classifies the reference image with it. Each feature that comes back is
 * rated by detectZoneMatchingStatus. Missing zones are built by createOMRZone and added to the
 * reference page, while wrong names and unsafe matches are recorded as conflicts under the test
 * page's document index. Zone name, subfield and checked state travel through the feature
 * description as "zone.subfield,flag" and are split apart again by the helpers.
 */
using System;
using System.Collections.Generic;
using Alnonex.Taldetro.Classification;

namespace Alnonex.Gavia
{
    static class FormsRegistrationOMR
    {
        /// <summary>
        /// Converts pixel coordinates to millimetres as px * 25.4 / dpi; for example 600 px at 300
        /// dpi gives 50.8 mm.
        /// </summary>
        const double _mmPerInch = 25.4;

        /// <summary>
        /// Changes the first page of each cluster in place and only ever adds to conflictInfos.
        /// Each cluster needs at least one page, because Pages[0] is read unconditionally. A
        /// cluster with one page is left unchanged.
        /// </summary>
        internal static void MergeTrainingZones(List<TrainingLayoutOMRCluster> clusters, double layoutThreshold, OmrZoneConflictInfos conflictInfos)
        {
            foreach (TrainingLayoutOMRCluster cluster in clusters) // Iterate over document clusters
            {
                // Zones added to refPage here are seen by the pages checked after it in the same
                // cluster, so the order of the pages can change what is added or reported.
                TrainingLayoutOMRPage refPage = cluster.Pages[0];
                for (int iPage = 1; iPage < cluster.Pages.Count; iPage++) // Iterate over other document images from same cluster 
                {
                    TrainingLayoutOMRPage testPage = cluster.Pages[iPage];
                    // If every zone of the test page already overlaps a reference zone, no project
                    // is trained and nothing is reported for this page.
                    if (anyZoneMissing(testPage, refPage)) // If any OMR zone is missing go into re-training
                    {
                        // Gather the training parameter (zone information) for re-training
                        List<TrainingLayoutZone> trainingZones = new List<TrainingLayoutZone>();
                        foreach (TrainingLayoutOMRZone outer in testPage.Zones)
                        {
                            for (int i = 0; i < outer.ZoneRectangles.Count; i++)
                            {
                                ZoneRectangle rect = outer.ZoneRectangles[i];
                                // A zone "Q1" with a checked subfield "a" becomes "Q1.a,1". The
                                // helpers below split this at the first ',' and then at '.', so
                                // they assume that neither the zone name nor the subfield contains
                                // either character.
                                trainingZones.Add(new TrainingLayoutZone() { ZoneName = string.Format("{0}.{1},{2}", outer.ZoneName, rect.Subfield, rect.IsChecked ? "1" : "0"), Left = rect.Left, Top = rect.Top, Width = rect.Width, Height = rect.Height });
                            }
                        }

                        // Train Forms Registration
                        Taldetro.Classification.Project railProject = FormsRegistration.TrainProjectInMemory(testPage.Image, trainingZones, layoutThreshold);
                        // The project is trained on the test page but applied to the reference
                        // image. The code below compares each feature's Corrected* values directly
                        // with refPage rectangles and copies them into new refPage zones.
                        FormsRegistrationFeatureHighlighting formsRegistrationResult = FormsRegistration.ClassifyPageImage(railProject, refPage.Image); // Classify document image different from training OMR document and if there are differences list them

                        // When there is no result nothing is compared or added, but the project is
                        // still disposed below.
                        if (formsRegistrationResult != null)
                        {
                            for (int iZone = 0; iZone < formsRegistrationResult.FeatureCount; iZone++)
                            {
                                // The 'as' cast gives null for a feature of another type, and
                                // detectZoneMatchingStatus throws ArgumentNullException for null,
                                // which ends the whole merge.
                                FormsRegistrationFeature currRegistrationResult = formsRegistrationResult.GetFeature(iZone) as FormsRegistrationFeature; // Get the current zone to examine

                                FormsRegistration.ZoneMatchStatus matchStatus = detectZoneMatchingStatus(currRegistrationResult, refPage); // Get the OMR zone status
                                // SafeMatch has no case, so a feature in the right place changes
                                // nothing.
                                switch (matchStatus)
                                {
                                    case FormsRegistration.ZoneMatchStatus.Missing:  // If it is missing add it to the ref (reference) document
                                        // createOMRZone collects every feature with this zone name
                                        // into a single zone. Because that zone is added before
                                        // the next feature is examined, later features of the same
                                        // zone find their own rectangle there and come out as
                                        // SafeMatch, so the zone is added once.
                                        TrainingLayoutOMRZone trainingZone = createOMRZone(currRegistrationResult, formsRegistrationResult); // Create the missing OMR zone
                                        refPage.Zones.Add(trainingZone);
                                        break;
                                    case FormsRegistration.ZoneMatchStatus.WrongName: // The zone overlaps with a different OMR zone on the image
                                        // Conflicts record the feature's Original* coordinates and
                                        // its score, not the corrected coordinates that were used
                                        // for matching.
                                        conflictInfos.Add(testPage.DocumentIndex, new OmrZoneConflictDetail() { Left = currRegistrationResult.OriginalLeft, Top = currRegistrationResult.OriginalTop, Width = currRegistrationResult.OriginalWidth, Height = currRegistrationResult.OriginalHeight, Confidence = currRegistrationResult.Score,
                                            Description = string.Format("OMR zone {0} overlaps with a different OMR zone in document {1}", currRegistrationResult.Description, refPage.DocumentDescription) });
                                        break;
                                    case FormsRegistration.ZoneMatchStatus.UnsafeMatch: // There is a difference in X- or Y- axis of the zones
                                        conflictInfos.Add(testPage.DocumentIndex, new OmrZoneConflictDetail() { Left = currRegistrationResult.OriginalLeft, Top = currRegistrationResult.OriginalTop, Width = currRegistrationResult.OriginalWidth, Height = currRegistrationResult.OriginalHeight, Confidence = currRegistrationResult.Score,
                                            Description = string.Format("OMR zone {0} does not overlap with same OMR zone in document {1}", currRegistrationResult.Description, refPage.DocumentDescription) });
                                        break;
                                }
                            }
                        }

                        railProject.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a zone named after the current feature and fills it with one rectangle for each
        /// feature, in feature order, that has the same zone name, using corrected coordinates. For
        /// example, "Q1.a,1" and "Q1.b,0" give zone Q1 with subfield a checked and subfield b
        /// unchecked. The current feature is included, because its own name matches.
        /// </summary>
        private static TrainingLayoutOMRZone createOMRZone(FormsRegistrationFeature currRegistrationResult, FormsRegistrationFeatureHighlighting allRegistrationResults)
        {
            TrainingLayoutOMRZone result = new TrainingLayoutOMRZone(0);
            string zoneName = currRegistrationResult.Description.Split(',')[0].Split('.')[0];
            result.ZoneName = zoneName;

            for (int iZone = 0; iZone < allRegistrationResults.FeatureCount; iZone++)
            {
                FormsRegistrationFeature currRegistrationZone = allRegistrationResults.GetFeature(iZone) as FormsRegistrationFeature; // Get the current zone to examine
                if (currRegistrationZone == null)
                    continue;

                string[] splittedDescription = currRegistrationZone.Description.Split(',');
                // A description with no ',' has no checked flag and adds no rectangle.
                if (splittedDescription.Length < 2)
                    continue;

                string isChecked = splittedDescription[1];
                string[] checkBoxes = splittedDescription[0].Split('.');
                string currZoneName = checkBoxes[0];

                string currSubField = string.Empty;
                // Without a '.', the subfield is the empty string, the same value
                // detectZoneMatchingStatus derives for such a description.
                if (checkBoxes.Length > 1)
                    currSubField = checkBoxes[1];

                if (currZoneName == zoneName) // Match the zones having the same name
                {
                    // Only the exact flag "1" counts as checked; any other text is unchecked.
                    ZoneRectangle zoneRectangle = new ZoneRectangle() { Left = currRegistrationZone.CorrectedLeft, Top = currRegistrationZone.CorrectedTop, Width = currRegistrationZone.CorrectedWidth, Height = currRegistrationZone.CorrectedHeight, IsChecked = isChecked == "1", Subfield = currSubField };
                    result.ZoneRectangles.Add(zoneRectangle);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true as soon as one test zone has no reference zone of the same name whose
        /// rectangles pair up with it. Rectangles are paired by index, not by subfield, and each
        /// pair must overlap. A test rectangle beyond the reference zone's count cannot match, so a
        /// test zone with more rectangles never matches. Extra reference zones are ignored, and a
        /// test page with no zones returns false. Converting to millimetres lets pages with
        /// different resolutions be compared.
        /// </summary>
        private static bool anyZoneMissing(TrainingLayoutOMRPage testPage, TrainingLayoutOMRPage refPage)
        {
            // A page compared with itself never counts as missing a zone.
            if (refPage == testPage)
                return false;

            foreach (TrainingLayoutOMRZone zone in testPage.Zones)
            {
                bool zoneMatched = false;
                foreach (TrainingLayoutOMRZone refZone in refPage.Zones) // Iterate over reference OMR layout zones and try to find the matching zone
                {
                    if (zone.ZoneName != refZone.ZoneName) // Try to find two zones matching by name
                        continue;

                    int rectsMatched = 0;
                    for (int i = 0; i < zone.ZoneRectangles.Count; i++) // In the both zones there can be more rectangles; all the rectangles of the test zone must have a rectangle of a tolerance area in the reference zone
                    {
                        ZoneRectangle currRect = zone.ZoneRectangles[i];
                        double testZoneLeftMm = currRect.Left * _mmPerInch / testPage.XResolution;
                        double testZoneTopMm = currRect.Top * _mmPerInch / testPage.YResolution;
                        double testZoneRightMm = currRect.Width * _mmPerInch / testPage.XResolution + testZoneLeftMm;
                        double testZoneBottomMm = currRect.Height * _mmPerInch / testPage.YResolution + testZoneTopMm;

                        if (refZone.ZoneRectangles.Count > i)
                        {
                            ZoneRectangle currRefRect = refZone.ZoneRectangles[i];
                            double refZoneLeftMm = currRefRect.Left * _mmPerInch / refPage.XResolution;
                            double refZoneTopMm = currRefRect.Top * _mmPerInch / refPage.YResolution;
                            double refZoneRightMm = currRefRect.Width * _mmPerInch / refPage.XResolution + refZoneLeftMm;
                            double refZoneBottomMm = currRefRect.Height * _mmPerInch / refPage.YResolution + refZoneTopMm;

                            // Because the comparisons are strict, rectangles that only touch at an
                            // edge still count as overlapping.
                            if (!(testZoneBottomMm < refZoneTopMm || testZoneTopMm > refZoneBottomMm || testZoneRightMm < refZoneLeftMm || testZoneLeftMm > refZoneRightMm)) // Test whether the zones are not disjunct
                                rectsMatched++;
                        }
                    }

                    // A test zone with no rectangles matches the first reference zone of the same
                    // name, since 0 equals 0.
                    if (rectsMatched == zone.ZoneRectangles.Count) // The zones match
                    {
                        zoneMatched = true;
                        break;
                    }
                }

                if (!zoneMatched)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs three passes over the reference zones, in this order. First, any overlap with a
        /// checkbox of the same name and subfield returns SafeMatch. Next, an overlap with any
        /// other checkbox returns WrongName. Last, an overlap with a same-named checkbox after
        /// growing the feature by 10 mm on each side returns UnsafeMatch. Anything else is Missing.
        /// Because of this order, a feature that overlaps both its own checkbox and another one is
        /// a SafeMatch. Coordinates are compared in pixels of the reference page, and the bounds
        /// are inclusive.
        /// </summary>
        private static FormsRegistration.ZoneMatchStatus detectZoneMatchingStatus(FormsRegistrationFeature formsRegistrationZone, TrainingLayoutOMRPage refPage)
        {
            if (formsRegistrationZone == null)
                throw new ArgumentNullException("formsRegistrationZone");

            // The description is parsed the same way as in createOMRZone; with no '.', the
            // subfield is empty.
            string[] formsRegistrationInfo = formsRegistrationZone.Description.Split(',')[0].Split('.');
            string resultZoneName = formsRegistrationInfo[0];
            string resultSubField = string.Empty;
            if(formsRegistrationInfo.Length>1)
                resultSubField = formsRegistrationInfo[1];

            // Get the zone corners
            int formsRegistrationLeft = formsRegistrationZone.CorrectedLeft;
            int formsRegistrationTop = formsRegistrationZone.CorrectedTop;
            int formsRegistrationRight = formsRegistrationZone.CorrectedLeft + formsRegistrationZone.CorrectedWidth;
            int formsRegistrationBottom = formsRegistrationZone.CorrectedTop + formsRegistrationZone.CorrectedHeight;

            List<TrainingLayoutOMRZone> correctZones = refPage.Zones;
            foreach (TrainingLayoutOMRZone correctZone in correctZones) // Check, whether Forms Registration gave the feature the correct name / subfield
            {
                if (resultZoneName == correctZone.ZoneName)
                {
                    foreach (ZoneRectangle checkbox in correctZone.ZoneRectangles)
                    {
                        if (resultSubField == checkbox.Subfield)
                        {
                            if (formsRegistrationBottom >= checkbox.Top && formsRegistrationTop <= (checkbox.Top + checkbox.Height) && formsRegistrationRight >= checkbox.Left && formsRegistrationLeft <= (checkbox.Left + checkbox.Width))
                            {
                                return FormsRegistration.ZoneMatchStatus.SafeMatch;
                            }
                        }
                    }
                }
            }

            // Check if formsRegistration feature has wrong name or is missing
            foreach (TrainingLayoutOMRZone correctZone in correctZones)
            {
                foreach (ZoneRectangle checkbox in correctZone.ZoneRectangles)
                {
                    if (formsRegistrationBottom >= checkbox.Top && formsRegistrationTop <= (checkbox.Top + checkbox.Height) && formsRegistrationRight >= checkbox.Left && formsRegistrationLeft <= (checkbox.Left + checkbox.Width))
                    {
                        // An overlap with the feature's own name and subfield would already have
                        // returned in the first pass, so any overlap reaching this point is with
                        // another checkbox.
                        if (resultZoneName != correctZone.ZoneName || resultSubField != checkbox.Subfield)
                        {
                            return FormsRegistration.ZoneMatchStatus.WrongName;
                        }
                    }
                }
            }

            // Check if formsRegistration feature has correct name but is not placed at the correct position
            int checkOffsetX = (int)Math.Round(10 * refPage.XResolution / _mmPerInch); // Allow an additional correction of 10 mm in every direction
            int checkOffsetY = (int)Math.Round(10 * refPage.YResolution / _mmPerInch);

            // The offsets use the reference page's resolution. At 300 dpi, 10 * 300 / 25.4 =
            // 118.11 rounds to 118 px, so a box 50 px wide grows to 286 px.
            formsRegistrationLeft -= checkOffsetX;
            formsRegistrationTop -= checkOffsetY;
            formsRegistrationRight += checkOffsetX;
            formsRegistrationBottom += checkOffsetY;

            foreach (TrainingLayoutOMRZone correctZone in correctZones)
            {
                if (resultZoneName == correctZone.ZoneName)
                {
                    foreach (ZoneRectangle checkbox in correctZone.ZoneRectangles)
                    {
                        if (resultSubField == checkbox.Subfield)
                        {
                            if (formsRegistrationBottom >= checkbox.Top && formsRegistrationTop <= (checkbox.Top + checkbox.Height) && formsRegistrationRight >= checkbox.Left && formsRegistrationLeft <= (checkbox.Left + checkbox.Width))
                            {
                                return FormsRegistration.ZoneMatchStatus.UnsafeMatch;
                            }
                        }
                    }
                }
            }

            // Reached only when the feature overlaps no checkbox and is more than about 10 mm from
            // every checkbox with its own name and subfield.
            return FormsRegistration.ZoneMatchStatus.Missing;
        }

    }
}
