/*
 * Exports the active PowerPoint presentation slide by slide and writes the results into the
 * model's response as JSON, along with metrics and orientation. Each visible slide becomes a PNG;
 * a slide with animations also gets an MP4 built from that slide alone, and its speaker notes are
 * captured. Process handles errors whose message contains 80010001 with two retry layers: a
 * per-slide retry and a restart of the whole presentation. A single stopwatch bounds the video
 * waits across all attempts. ExtractSpeakerNotes runs once per exported slide and fills the item's
 * notes through three fallbacks, swallowing any error.
 */
using PowerPointComAddIn.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace PowerPointComAddIn.Services.Processor
{
    public class PowerPointProcessor
    {
        /// <summary>
        /// Failures inside the retry loop are reported through the response model rather than
        /// thrown. That includes cancellation: ThrowIfCancellationRequested raises
        /// OperationCanceledException, and the general catch records it as PPT_COM_PROCESSOR_ERROR.
        /// slideProgress receives the 1-based slide number after each slide, hidden slides
        /// included.
        /// </summary>
        public async Task Process(PptProcessorModel pptProcessorModel, System.Threading.CancellationToken token = default, IProgress<int>? slideProgress = null)
        {
            var data = new List<PptToVideoResponseModelItem>();
            PowerPoint.Application? application = null;
            PowerPoint.Presentation? presentation = null;
            var outputFolder = pptProcessorModel.OutputFolder;
            // This runs outside any try, so a failure to create the folder propagates to the
            // caller.
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }
            // Started once, so both the timeout and processingTime span every attempt.
            var stopwatch = Stopwatch.StartNew();
            var pptProcessorMetrics = new PptProcessorMetrics { noOfVideos = 0, noOfImages = 0 };

            // Kept across attempts and also reported when the slide limit is hit, since it is read
            // before that check.
            var orientation = Office.MsoOrientation.msoOrientationHorizontal; // Default to landscape

            // Retry loop for ppt processing
            var pptProcessRetry = 0;
            // pptProcessRetry is incremented at the start of each attempt and takes the values 1,
            // 2 and 3. A busy error on attempts 1 or 2 restarts, but on attempt 3 the filter fails
            // (3 > 2) and the error catch reports it. That gives at most three attempts.
            var pptRetryMax = 2;
            var retryPpt = true;
            while (retryPpt && pptProcessRetry <= pptRetryMax)
            {
                retryPpt = false;
                try
                {
                    pptProcessRetry++;
                    // Clears results and counts so that a restarted attempt does not keep items or
                    // counts from the failed one.
                    data.Clear();
                    pptProcessorMetrics.noOfVideos = 0;
                    pptProcessorMetrics.noOfImages = 0;
                    // Read again on every attempt, after the previous presentation object was
                    // released in finally.
                    application = Connect.Application;

                    presentation = application.ActivePresentation;
                    int numSlides = presentation.Slides.Count;
                    pptProcessorMetrics.noOfSlides = numSlides;

                    try
                    {
                        if (presentation.PageSetup?.SlideOrientation != null)
                        {
                            orientation = presentation.PageSetup.SlideOrientation;
                        }
                    }
                    catch { }

                    if (numSlides > pptProcessorModel.maxNoOfSlides)
                    {
                        var pptToVideoError = new PptToVideoError { error_code = "CREATE_PPT_VIDEO_SLIDES_LIMIT_EXCEED", error_message = $"Number of slides {numSlides} exceeds the limit {pptProcessorModel.maxNoOfSlides}" };
                        pptProcessorModel.PptToVideoResponseModel.success = false;
                        pptProcessorModel.PptToVideoResponseModel.data = JsonNode.Parse(JsonSerializer.Serialize(pptToVideoError))!;
                        // Leaving the loop, the finally block still releases the presentation, and
                        // the method still fills in metrics and orientation before returning.
                        break;
                    }

                    var timeOut = pptProcessorModel.processingTimeOut;
                    var retryMax = 3;
                    int retry = 0;

                    // Loop through individual slides for processing - Visible Only
                    for (int slideIndex = 1; slideIndex <= numSlides; slideIndex++)
                    {
                        token.ThrowIfCancellationRequested(); // Check for cancellation

                        // Counts tries of the current slide and is reset only after the slide
                        // finishes. A slide that keeps failing busy is tried with retry 1 through
                        // 4: the first three failures retry, and the fourth rethrows.
                        retry++;

                        try
                        {
                            var slide = presentation.Slides[slideIndex];
                            // Four-digit zero padding, so slide 7 writes 0007.mp4 and
                            // 0007_1920.png. A retry overwrites the same paths.
                            var outputVideoPath = Path.Combine(outputFolder, $"{slideIndex:0000}.mp4");
                            var outputImagePath = Path.Combine(outputFolder, $"{slideIndex:0000}_1920.png");

                            // Hidden slides get no item or image, but they still count in
                            // noOfSlides and are still reported to slideProgress.
                            if (slide.SlideShowTransition.Hidden == Office.MsoTriState.msoFalse)
                            {
                                var item = new PptToVideoResponseModelItem { index = slideIndex.ToString() };
                                // Only slides with at least one main-sequence animation get a
                                // video.
                                if (slide.TimeLine.MainSequence.Count > 0)
                                {
                                    // Temporarily force other slides to hide so that CreateVideo uses only the selected slide
                                    var hiddenStates = new Dictionary<int, Office.MsoTriState>();
                                    try
                                    {
                                        for (int si = 1; si <= presentation.Slides.Count; si++)
                                        {
                                            // The previous flag is recorded before it is changed,
                                            // so finally restores exactly the slides touched, even
                                            // if the loop stops partway.
                                            hiddenStates[si] = presentation.Slides[si].SlideShowTransition.Hidden;
                                            presentation.Slides[si].SlideShowTransition.Hidden = (si == slideIndex) ? Office.MsoTriState.msoFalse : Office.MsoTriState.msoTrue;
                                        }

                                        // Create video with these parameters to decrease the time of processing and speed up.
                                        presentation.CreateVideo(outputVideoPath, true, 5, 720, 30, 85);
                                        // Polls every 100 ms. The timeout is checked before the
                                        // failed status. Neither exception message contains the
                                        // busy code, so both end processing through the error
                                        // catch with no retry.
                                        while (presentation.CreateVideoStatus != PowerPoint.PpMediaTaskStatus.ppMediaTaskStatusDone)
                                        {
                                            if (stopwatch.ElapsedMilliseconds > timeOut)
                                            {
                                                throw new Exception("Timeout while processing ppt.");
                                            }
                                            if (presentation.CreateVideoStatus == PowerPoint.PpMediaTaskStatus.ppMediaTaskStatusFailed)
                                            {
                                                throw new Exception($"Video export failed for slide {slideIndex}.");
                                            }
                                            await Task.Delay(100);
                                        }
                                        item.video = outputVideoPath;
                                    }
                                    finally
                                    {
                                        // Restore hidden flags
                                        foreach (var kv in hiddenStates)
                                        {
                                            try
                                            {
                                                // Each restore is attempted separately, so one
                                                // failure neither stops the rest nor replaces the
                                                // exception already in flight.
                                                presentation.Slides[kv.Key].SlideShowTransition.Hidden = kv.Value;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                // Vertical decks export 1080 by 1920, and all others 1920 by 1080,
                                // based on the orientation read for this attempt.
                                if (orientation == Office.MsoOrientation.msoOrientationVertical)
                                    slide.Export(outputImagePath, "PNG", 1080, 1920); // Export as PNG with specified width and height
                                else
                                    slide.Export(outputImagePath, "PNG", 1920, 1080); // Export as PNG with specified width and height

                                item.image = outputImagePath;
                                pptProcessorMetrics.noOfImages++;
                                // Counted with the image, as a busy export above retries the slide
                                // and would count its video again.
                                if (item.video != null) pptProcessorMetrics.noOfVideos++; // Assuming one video per slide
                                // Errors inside are swallowed there, so notes can never fail a
                                // slide.
                                ExtractSpeakerNotes(slide, item);
                                data.Add(item);
                            }
                        }
                        catch (Exception innerEx)
                        {
                            // Matches on message text. slideIndex-- followed by the loop's ++
                            // retries the same slide after 3 seconds. The continue skips the reset
                            // below, so retries accumulate per slide.
                            if (innerEx.Message.Contains("80010001") && retry <= retryMax)
                            {
                                slideIndex--;
                                await Task.Delay(3000);
                                continue; // Retry the same slide
                            }
                            else
                            {
                                // Once a slide's busy retries run out, this reaches the outer busy
                                // catch and restarts the whole presentation, or on the last attempt
                                // the error catch.
                                throw; // rethrow to the outer try/catch
                            }
                        }

                        // Reached only after a slide was exported or skipped.
                        retry = 0;
                        slideProgress?.Report(slideIndex);
                    }
                    pptProcessorModel.PptToVideoResponseModel.success = true;
                    // Serialized with default options, so the property names appear as declared
                    // and null image, video or notes fields are written as null.
                    pptProcessorModel.PptToVideoResponseModel.data = JsonNode.Parse(JsonSerializer.Serialize(data))!;
                }
                catch (Exception ex) when (ex.Message.Contains("80010001") && pptProcessRetry <= pptRetryMax)
                {
                    // Retrying from here re-reads the application and presentation and starts
                    // again from slide 1. A busy error on the last attempt is reported below.
                    retryPpt = true;
                }
                catch (Exception ex)
                {
                    retryPpt = false;
                    pptProcessorModel.PptToVideoResponseModel.success = false;
                    pptProcessorModel.PptToVideoResponseModel.data = JsonNode.Parse(JsonSerializer.Serialize(new { error = ex.Message, error_code = "PPT_COM_PROCESSOR_ERROR" }))!;
                }
                finally
                {
                    if (presentation != null)
                    {
                        // Released on every attempt, including the slide-limit break, and any
                        // release error is ignored.
                        try { Marshal.ReleaseComObject(presentation); } catch { }
                    }
                }
            }
            // Runs for success, error and slide-limit outcomes alike, overwriting nothing but
            // metrics and orientation.
            pptProcessorMetrics.processingTime = stopwatch.ElapsedMilliseconds;
            pptProcessorModel.PptToVideoResponseModel.metrics = pptProcessorMetrics;
            pptProcessorModel.PptToVideoResponseModel.orientation = (int)orientation;
        }

        /// <summary>
        /// The first stage always runs. The second and third stages run only while
        /// item.speakerNotes is still null or whitespace. The outer catch keeps whatever was set
        /// before a failure.
        /// </summary>
        private void ExtractSpeakerNotes(PowerPoint.Slide slide, PptToVideoResponseModelItem item)
        {
            try
            {
                if (slide != null)
                {
                    // This first stage is gated on the slide's own placeholders (more than one,
                    // with a second present), although the text is taken from placeholder 2 of the
                    // notes page.
                    if (slide.Shapes?.Placeholders.Count > 1)
                    {
                        if (slide?.Shapes?.Placeholders[2] != null && slide.NotesPage != null)
                        {
                            var notesSlide = slide.NotesPage;
                            if (notesSlide.Shapes?.Placeholders != null &&
                                notesSlide.Shapes.Placeholders.Count > 1)
                            {
                                var shape = notesSlide.Shapes.Placeholders[2];
                                if (shape?.TextFrame != null && shape.TextFrame.HasText == Office.MsoTriState.msoTrue)
                                {
                                    var text = shape.TextFrame.TextRange.Text;
                                    // Clean newlines

                                    if (text != null)
                                    {
                                        // Normalizes line breaks. For example, "A\r\n\r\nB "
                                        // becomes "A\n\n\n\nB" after replace and trim, then "A\nB"
                                        // after collapsing.
                                        text = text.Replace("\r", "\n").Trim();
                                        text = Regex.Replace(text, @"(\n)+", "\n"); // remove multiple newlines,
                                        item.speakerNotes = text;
                                    }
                                }
                            }
                        }
                    }
                }
                // Fallback: some decks do not use the standard placeholder layout on notes page
                if (string.IsNullOrWhiteSpace(item.speakerNotes) && slide.NotesPage != null)
                {
                    var notesPage = slide.NotesPage;
                    // Iterate possible shapes to find a body-type placeholder with text
                    if (notesPage.Shapes != null && notesPage.Shapes.Count > 1 && notesPage.Shapes[2] != null)
                    {
                        // Common index for body is 2 in default template, but not guaranteed
                        var candidate = notesPage.Shapes[2];
                        // Requires a text frame with text and a body placeholder.
                        // PlaceholderFormat throws for shapes that are not placeholders, which
                        // leaves isBody false.
                        if (candidate.HasTextFrame == Office.MsoTriState.msoTrue && candidate.TextFrame.HasText == Office.MsoTriState.msoTrue)
                        {
                            bool isBody = false;
                            try { isBody = candidate.PlaceholderFormat.Type == PowerPoint.PpPlaceholderType.ppPlaceholderBody; } catch { }
                            if (isBody)
                            {
                                var text = candidate.TextFrame.TextRange.Text;
                                if (text != null)
                                {
                                    text = text.Replace("\r", "\n").Trim();
                                    text = Regex.Replace(text, @"(\n)+", "\n");
                                    item.speakerNotes = text;
                                }
                            }
                        }
                    }
                }

                // Final fallback: scan all shapes on notes page and take the longest text that looks like notes
                if (string.IsNullOrWhiteSpace(item.speakerNotes))
                {
                    // Keeps the longest normalized body text. The strict comparison means the
                    // first of two equal lengths wins.
                    string best = "";
                    int bestLen = 0;
                    if (slide?.NotesPage != null)
                    {
                        foreach (PowerPoint.Shape s in slide.NotesPage.Shapes)
                        {
                            if (s.HasTextFrame == Office.MsoTriState.msoTrue && s.TextFrame.HasText == Office.MsoTriState.msoTrue)
                            {
                                try
                                {
                                    if (s.PlaceholderFormat.Type == PowerPoint.PpPlaceholderType.ppPlaceholderBody)
                                    {
                                        var text = s.TextFrame.TextRange.Text;
                                        if (text != null)
                                        {
                                            text = text.Replace("\r", "\n").Trim();
                                            text = Regex.Replace(text, @"(\n)+", "\n");
                                            if (text.Length > bestLen)
                                            {
                                                best = text; bestLen = text.Length;
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    // When no body text is found, speakerNotes becomes an empty string rather than
                    // null, and any whitespace value set earlier is overwritten.
                    item.speakerNotes = best.TrimStart();
                }
            }
            catch { }
        }
    }
}
