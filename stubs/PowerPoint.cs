// A stand-in for PowerPoint's object model, which does not run here: plain classes with the members
// that the add-in, its example and its tests use. No renderer is here, so Export writes a blank PNG
// and CreateVideo an empty file. Decks come from Presentations.Open or are built in memory.
using BigGustave;
using Microsoft.Office.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpPlaceholderType
    {
        ppPlaceholderBody = 2
    }

    public enum PpMediaTaskStatus
    {
        ppMediaTaskStatusInProgress = 1,
        ppMediaTaskStatusDone = 3,
        ppMediaTaskStatusFailed = 4
    }

    public class Application
    {
        private Presentation? activePresentation;

        public Application()
        {
            Presentations = new Presentations(this);
        }

        public Presentations Presentations { get; }

        public Presentation ActivePresentation
        {
            // PowerPoint refuses the call as well while no presentation is open.
            get => activePresentation ?? throw new COMException("No presentation is open.");
            set => activePresentation = value;
        }
    }

    public class Presentation
    {
        public Slides Slides { get; } = new Slides();
        public PageSetup PageSetup { get; } = new PageSetup();
        public PpMediaTaskStatus CreateVideoStatus { get; private set; }

        /// <summary>
        /// The status that every video export settles at: in progress for one that never finishes, or
        /// failed; only tests change it.
        /// </summary>
        public PpMediaTaskStatus VideoOutcome { get; set; } = PpMediaTaskStatus.ppMediaTaskStatusDone;

        public void CreateVideo(string FileName, bool UseTimingsAndNarrations, int DefaultSlideDuration, int VertResolution, int FramesPerSecond, int Quality)
        {
            File.WriteAllBytes(FileName, Array.Empty<byte>());
            CreateVideoStatus = VideoOutcome;
        }
    }

    public class PageSetup
    {
        public MsoOrientation SlideOrientation { get; set; } = MsoOrientation.msoOrientationHorizontal;
    }

    /// <summary>
    /// PowerPoint's collections count from 1.
    /// </summary>
    public class OneBasedCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count => items.Count;
        public T this[int index] => items[index - 1];

        public void Add(T item)
        {
            items.Add(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Slides : OneBasedCollection<Slide>
    {
    }

    public class Slide
    {
        public SlideShowTransition SlideShowTransition { get; } = new SlideShowTransition();
        public TimeLine TimeLine { get; } = new TimeLine();
        public Shapes Shapes { get; } = new Shapes();
        // A slide without notes has an empty notes page.
        public SlideRange NotesPage { get; } = new SlideRange();

        /// <summary>
        /// How many of the coming Export calls PowerPoint rejects as busy; only tests set it.
        /// </summary>
        public int BusyCalls { get; set; }

        public void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight)
        {
            if (BusyCalls > 0)
            {
                BusyCalls--;
                throw new COMException("Call was rejected by callee. (Exception from HRESULT: 0x80010001 (RPC_E_CALL_REJECTED))", unchecked((int)0x80010001));
            }
            using var stream = File.Create(FileName);
            PngBuilder.Create(ScaleWidth, ScaleHeight, false).Save(stream);
        }
    }

    public class SlideRange
    {
        public Shapes Shapes { get; } = new Shapes();
    }

    public class SlideShowTransition
    {
        public MsoTriState Hidden { get; set; } = MsoTriState.msoFalse;
    }

    public class TimeLine
    {
        public Sequence MainSequence { get; } = new Sequence();
    }

    public class Sequence
    {
        /// <summary>
        /// The number of animation effects.
        /// </summary>
        public int Count { get; set; }
    }

    public class Shapes : OneBasedCollection<Shape>
    {
        public Placeholders Placeholders
        {
            get
            {
                var placeholders = new Placeholders();
                foreach (var shape in this)
                {
                    if (shape.PlaceholderFormat != null)
                    {
                        placeholders.Add(shape);
                    }
                }
                return placeholders;
            }
        }
    }

    public class Placeholders : OneBasedCollection<Shape>
    {
    }

    public class Shape
    {
        /// <summary>
        /// A shape without text (null) has no text frame; a placeholder has a placeholder format.
        /// </summary>
        public Shape(string? text, PpPlaceholderType? placeholderType = null)
        {
            TextFrame = text == null ? null : new TextFrame(text);
            PlaceholderFormat = placeholderType == null ? null : new PlaceholderFormat(placeholderType.Value);
        }

        public MsoTriState HasTextFrame => TextFrame == null ? MsoTriState.msoFalse : MsoTriState.msoTrue;
        public TextFrame? TextFrame { get; }
        public PlaceholderFormat? PlaceholderFormat { get; }
    }

    public class TextFrame
    {
        public TextFrame(string text)
        {
            TextRange = new TextRange(text);
        }

        public MsoTriState HasText => TextRange.Text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public TextRange TextRange { get; }
    }

    public class TextRange
    {
        public TextRange(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class PlaceholderFormat
    {
        public PlaceholderFormat(PpPlaceholderType type)
        {
            Type = type;
        }

        public PpPlaceholderType Type { get; }
    }
}
