using Extensibility;
using PowerPointComAddIn.Models;
using PowerPointComAddIn.Services.Processor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace PowerPointComAddIn.Tests
{
    /// <summary>
    /// Runs the processor as PowerPoint joins it: a deck in the stand-in's application, handed to
    /// Connect.OnConnection. The tests share Connect.Application, so they stay in one class, which
    /// xunit runs one test at a time.
    /// </summary>
    public class PowerPointProcessorTests : IDisposable
    {
        private readonly string outputFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Receives every slide number the processor reports through Run.
        /// </summary>
        private readonly ProgressRecorder progress = new ProgressRecorder();

        public void Dispose()
        {
            // The folder is only named here, so it may not exist when a run writes nothing.
            if (Directory.Exists(outputFolder))
            {
                Directory.Delete(outputFolder, true);
            }
        }

        [Fact]
        public async Task DeckGivesAnItemForEachVisibleSlide()
        {
            // Three slides with two placeholders each. The test expects slide 1's body "
            // First\r\r\nsecond \r" to come back as "First\nsecond", with the outer spaces and the
            // empty line gone.
            var deck = Deck(NewSlide(2, SlideImage(), Body(" First\r\r\nsecond \r")), NewSlide(2), NewSlide(2));
            deck.Slides[2].SlideShowTransition.Hidden = Office.MsoTriState.msoTrue;
            deck.Slides[3].TimeLine.MainSequence.Count = 1;

            var response = await Run(deck);

            Assert.True(response.success);
            var items = Items(response);
            // Hidden slide 2 gives no item, and each item keeps its 1-based slide number rather
            // than its position.
            Assert.Equal(new[] { "1", "3" }, items.Select(item => item.index));
            Assert.All(items, item => Assert.Equal((1920, 1080), PngSize(item.image!)));
            Assert.Equal("First\nsecond", items[0].speakerNotes);
            // Slide 1 has no animation effects and gets no video, while slide 3, with one effect,
            // does.
            Assert.Null(items[0].video);
            Assert.True(File.Exists(items[1].video));
            // Whatever the processing does to the flags, they must end as they started.
            Assert.Equal(new[] { Office.MsoTriState.msoFalse, Office.MsoTriState.msoTrue, Office.MsoTriState.msoFalse }, HiddenFlags(deck));
            // The slide count includes the hidden slide: 3 slides, 2 images and 1 video.
            Assert.Equal((3, 2, 1), (response.metrics.noOfSlides, response.metrics.noOfImages, response.metrics.noOfVideos));
            // 1 is the value of msoOrientationHorizontal.
            Assert.Equal(1, response.orientation);
            // Hidden slide 2 is still reported as progress.
            Assert.Equal(new[] { 1, 2, 3 }, progress);
        }

        [Fact]
        public async Task PortraitDeckGivesPortraitImages()
        {
            var deck = Deck(NewSlide(2));
            deck.PageSetup.SlideOrientation = Office.MsoOrientation.msoOrientationVertical;

            var response = await Run(deck);

            // A vertical deck swaps the width and height to 1080 by 1920, and orientation 2 is
            // msoOrientationVertical's value.
            Assert.Equal((1080, 1920), PngSize(Items(response)[0].image!));
            Assert.Equal(2, response.orientation);
        }

        [Fact]
        public async Task DeckOverTheLimitIsRejectedWithMetricsAndOrientation()
        {
            // Three slides against a limit of 2 must fail before any slide is exported.
            var response = await Run(Deck(NewSlide(2), NewSlide(2), NewSlide(2)), maxNoOfSlides: 2);

            Assert.False(response.success);
            Assert.Equal("CREATE_PPT_VIDEO_SLIDES_LIMIT_EXCEED", (string?)response.data["error_code"]);
            Assert.Equal("Number of slides 3 exceeds the limit 2", (string?)response.data["error_message"]);
            Assert.Equal(3, response.metrics.noOfSlides);
            Assert.Equal(1, response.orientation);
            Assert.Empty(Directory.GetFiles(outputFolder));
        }

        /// <summary>
        /// A failed export is reported as such at once, not as a time-out when the time runs out.
        /// </summary>
        [Theory]
        [InlineData(PowerPoint.PpMediaTaskStatus.ppMediaTaskStatusInProgress, "Timeout while processing ppt.")]
        [InlineData(PowerPoint.PpMediaTaskStatus.ppMediaTaskStatusFailed, "Video export failed for slide 3.")]
        public async Task VideoNotDoneIsAnErrorAndRestoresHiddenFlags(PowerPoint.PpMediaTaskStatus videoOutcome, string error)
        {
            var deck = Deck(NewSlide(2), NewSlide(2), NewSlide(2));
            deck.Slides[2].SlideShowTransition.Hidden = Office.MsoTriState.msoTrue;
            deck.Slides[3].TimeLine.MainSequence.Count = 1;
            // InProgress leaves the export unfinished until the time-out, while Failed ends it at
            // once. Slide 3 is the only slide with an effect.
            deck.VideoOutcome = videoOutcome;

            // A time-out far below Run's default of 600000 keeps the unfinished case short.
            var response = await Run(deck, processingTimeOut: 1000);

            Assert.False(response.success);
            Assert.Equal(error, (string?)response.data["error"]);
            Assert.Equal("PPT_COM_PROCESSOR_ERROR", (string?)response.data["error_code"]);
            Assert.Equal(new[] { Office.MsoTriState.msoFalse, Office.MsoTriState.msoTrue, Office.MsoTriState.msoFalse }, HiddenFlags(deck));
        }

        [Fact]
        public async Task CancelledJobIsAnError()
        {
            // The token is already cancelled before Process starts.
            var response = await Run(Deck(NewSlide(2)), token: new CancellationToken(true));

            Assert.False(response.success);
            Assert.Equal("PPT_COM_PROCESSOR_ERROR", (string?)response.data["error_code"]);
        }

        /// <summary>
        /// Three rejected calls on one slide are retried there; a fourth starts the deck again.
        /// </summary>
        [Theory]
        [InlineData(3, new[] { 1, 2, 3 })]
        [InlineData(4, new[] { 1, 1, 2, 3 })]
        public async Task BusyPowerPointIsRetried(int busyCalls, int[] slidesReported)
        {
            var deck = Deck(NewSlide(2), NewSlide(2), NewSlide(2));
            // Each Export on slide 2 uses up one busy call before it throws. The expected 1, 1, 2,
            // 3 lists slide 2 only once, so the test expects a slide to be reported only after it
            // succeeds.
            deck.Slides[2].BusyCalls = busyCalls;

            var response = await Run(deck);

            Assert.True(response.success);
            // Restarting the deck must not duplicate the items of slides already done.
            Assert.Equal(new[] { "1", "2", "3" }, Items(response).Select(item => item.index));
            Assert.Equal(3, response.metrics.noOfImages);
            Assert.Equal(slidesReported, progress);
        }

        [Fact]
        public async Task PowerPointBusyThroughEveryAttemptIsAnError()
        {
            // Each attempt on the deck meets one busy call and three retries of it.
            var deck = Deck(NewSlide(2));
            // At four busy calls per attempt, 12 outlasts three attempts. The failure that the
            // test expects means the processor tries the deck no more than three times.
            deck.Slides[1].BusyCalls = 12;

            var response = await Run(deck);

            Assert.False(response.success);
            Assert.Equal("PPT_COM_PROCESSOR_ERROR", (string?)response.data["error_code"]);
            Assert.Contains("80010001", (string?)response.data["error"]);
            Assert.Equal(1, response.metrics.noOfSlides);
        }

        [Fact]
        public async Task SpeakerNotesComeFromTheirSourcesInTurn()
        {
            var deck = Deck(
                NewSlide(2, SlideImage(), Body("Notes body")),
                // The slide has one placeholder, so notes shape 2 is read, not the longest text.
                NewSlide(1, SlideImage(), Body("Shape two"), Body("A longer body text")),
                // Neither placeholder 2 nor shape 2 has text, and a text box is no body.
                NewSlide(2, SlideImage(), Body(""), Body("Short"), Body("The longest body"), new PowerPoint.Shape("A text box longer than the rest")),
                NewSlide(2));

            var response = await Run(deck);

            // Slide 1 reads notes placeholder 2 and slide 2 reads notes shape 2. Slide 3 falls
            // back to the longest body, the text box being no placeholder, and slide 4, without
            // notes, gives an empty string.
            Assert.Equal(new[] { "Notes body", "Shape two", "The longest body", "" }, Items(response).Select(item => item.speakerNotes));
        }

        private async Task<PptToVideoResponseModel> Run(PowerPoint.Presentation deck, int maxNoOfSlides = 90, int processingTimeOut = 600000, CancellationToken token = default)
        {
            // The deck is set as active directly, without Presentations.Open.
            var application = new PowerPoint.Application { ActivePresentation = deck };
            Array custom = Array.Empty<object>();
            // Connect.Application is static, so each Run replaces the application left there by
            // the previous test.
            new Connect().OnConnection(application, ext_ConnectMode.ext_cm_Startup, null!, ref custom);
            var model = new PptProcessorModel
            {
                OutputFolder = outputFolder,
                maxNoOfSlides = maxNoOfSlides,
                processingTimeOut = processingTimeOut,
                PptToVideoResponseModel = new PptToVideoResponseModel()
            };
            await new PowerPointProcessor().Process(model, token, progress);
            return model.PptToVideoResponseModel;
        }

        private static PowerPoint.Presentation Deck(params PowerPoint.Slide[] slides)
        {
            var deck = new PowerPoint.Presentation();
            foreach (var slide in slides)
            {
                deck.Slides.Add(slide);
            }
            return deck;
        }

        private static PowerPoint.Slide NewSlide(int placeholders, params PowerPoint.Shape[] notes)
        {
            var slide = new PowerPoint.Slide();
            for (int i = 0; i < placeholders; i++)
            {
                // default(PpPlaceholderType) is 0, not ppPlaceholderBody, so these count as
                // placeholders but never as a body.
                slide.Shapes.Add(new PowerPoint.Shape("Slide text", default(PowerPoint.PpPlaceholderType)));
            }
            foreach (var shape in notes)
            {
                slide.NotesPage.Shapes.Add(shape);
            }
            return slide;
        }

        private static PowerPoint.Shape SlideImage()
        {
            // A non-body placeholder without a text frame fills notes position 1, so a Body added
            // after it is shape 2.
            return new PowerPoint.Shape(null, default(PowerPoint.PpPlaceholderType));
        }

        private static PowerPoint.Shape Body(string text)
        {
            return new PowerPoint.Shape(text, PowerPoint.PpPlaceholderType.ppPlaceholderBody);
        }

        private static List<PptToVideoResponseModelItem> Items(PptToVideoResponseModel response)
        {
            // On success, data holds the item array. On failure, it holds the error fields that
            // the tests read by key.
            return response.data.Deserialize<List<PptToVideoResponseModelItem>>()!;
        }

        private static Office.MsoTriState[] HiddenFlags(PowerPoint.Presentation deck)
        {
            // Enumeration runs in slide order from slide 1.
            return deck.Slides.Select(slide => slide.SlideShowTransition.Hidden).ToArray();
        }

        /// <summary>
        /// A PNG's width and height stand big-endian in its header, from byte 16.
        /// </summary>
        private static (int, int) PngSize(string path)
        {
            var header = File.ReadAllBytes(path);
            // The four bytes are joined high byte first. For example, a width of 1920 is stored as
            // 00 00 07 80, giving 0x780.
            return ((header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19],
                (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23]);
        }

        /// <summary>
        /// Records the slides reported as they come; Progress would post them later.
        /// </summary>
        private class ProgressRecorder : List<int>, IProgress<int>
        {
            /// <summary>
            /// Report adds the value at once, so the list is complete when Process returns and can
            /// be compared as an IEnumerable&lt;int&gt;.
            /// </summary>
            public void Report(int value)
            {
                Add(value);
            }
        }
    }
}
