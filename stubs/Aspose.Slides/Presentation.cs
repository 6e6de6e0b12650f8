// Stand-in for Aspose.Slides (a paid library that can't be had), with only the members that
// 008_AsposeSlidesAssembly calls. The slides are counted by DocumentFormat.OpenXml; a slide is not
// rendered: its thumbnail is a blank image of the slide's size.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Aspose.Slides
{
    /// <summary>
    /// A .pptx file: its slides, in the order the presentation lists them.
    /// </summary>
    public class Presentation
    {
        public IList<ISlide> Slides { get; }

        public Presentation(string path)
        {
            using (var document = PresentationDocument.Open(path, false))
            {
                var presentation = document.PresentationPart.Presentation;
                // The slide size is in EMU; 12700 EMU make a point, and a thumbnail at scale 1
                // has one pixel per point.
                var size = presentation.SlideSize;
                Slides = presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                    .Select(id => (ISlide)new Slide(size.Cx / 12700f, size.Cy / 12700f)).ToList();
            }
        }
    }

    public interface ISlide
    {
        Bitmap GetThumbnail(float scaleX, float scaleY);
    }

    internal class Slide : ISlide
    {
        private readonly float _width;
        private readonly float _height;

        public Slide(float width, float height)
        {
            _width = width;
            _height = height;
        }

        public Bitmap GetThumbnail(float scaleX, float scaleY)
        {
            var bitmap = new Bitmap((int)(_width * scaleX), (int)(_height * scaleY));
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.Clear(Color.White);
            return bitmap;
        }
    }
}
