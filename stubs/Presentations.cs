// A stand-in for PowerPoint's object model, which does not run here: opens a .pptx with the Open XML
// SDK into the stand-in's presentation, which becomes the active one, as PowerPoint's would.
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Core;
using System.Linq;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Presentations
    {
        private readonly Application application;

        public Presentations(Application application)
        {
            this.application = application;
        }

        public Presentation Open(string FileName)
        {
            using var document = PresentationDocument.Open(FileName, false);
            var part = document.PresentationPart!;
            var presentation = new Presentation();
            var size = part.Presentation!.SlideSize!;
            if (size.Cy!.Value > size.Cx!.Value)
            {
                presentation.PageSetup.SlideOrientation = MsoOrientation.msoOrientationVertical;
            }
            foreach (var slideId in part.Presentation.SlideIdList!.Elements<P.SlideId>())
            {
                var slidePart = (SlidePart)part.GetPartById(slideId.RelationshipId!);
                var slide = new Slide();
                if (slidePart.Slide!.Show?.Value == false)
                {
                    slide.SlideShowTransition.Hidden = MsoTriState.msoTrue;
                }
                // Each effect of the main sequence is a time node with a preset class.
                var mainSequence = slidePart.Slide.Timing?.Descendants<P.CommonTimeNode>()
                    .FirstOrDefault(node => node.NodeType?.Value == P.TimeNodeValues.MainSequence);
                slide.TimeLine.MainSequence.Count = mainSequence?.Descendants<P.CommonTimeNode>().Count(node => node.PresetClass != null) ?? 0;
                AddShapes(slide.Shapes, slidePart.Slide.CommonSlideData?.ShapeTree);
                AddShapes(slide.NotesPage.Shapes, slidePart.NotesSlidePart?.NotesSlide?.CommonSlideData?.ShapeTree);
                presentation.Slides.Add(slide);
            }
            application.ActivePresentation = presentation;
            return presentation;
        }

        private static void AddShapes(Shapes shapes, P.ShapeTree? shapeTree)
        {
            if (shapeTree == null)
            {
                return;
            }
            foreach (var element in shapeTree.ChildElements.Where(e => e is P.Shape or P.Picture or P.GraphicFrame or P.GroupShape or P.ConnectionShape))
            {
                // PowerPoint gives a text's paragraphs joined with "\r".
                var paragraphs = (element as P.Shape)?.TextBody?.Elements<A.Paragraph>()
                    .Select(paragraph => string.Concat(paragraph.Descendants<A.Text>().Select(text => text.Text)));
                var placeholder = element.FirstChild?.Descendants<P.PlaceholderShape>().FirstOrDefault();
                // Only the body type is told apart from the other kinds of placeholder here.
                PpPlaceholderType? placeholderType = placeholder == null ? null
                    : placeholder.Type?.Value == P.PlaceholderValues.Body ? PpPlaceholderType.ppPlaceholderBody : default(PpPlaceholderType);
                shapes.Add(new Shape(paragraphs == null ? null : string.Join("\r", paragraphs), placeholderType));
            }
        }
    }
}
