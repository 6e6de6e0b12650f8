using System.Drawing;
using System.IO;
using AsposeSlidesAssembly;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Xunit;

namespace Backend.Tests
{
    public class PresentationConverterTests
    {
        [Fact]
        public void CountsSlidesAndWritesOneAsTiffAtTheResolution()
        {
            var pptx = Path.Combine(Path.GetTempPath(), "slides-test.pptx");
            var tiff = Path.Combine(Path.GetTempPath(), "slides-test.tif");
            File.Delete(tiff);
            using (var document = PresentationDocument.Create(pptx, PresentationDocumentType.Presentation))
            {
                var part = document.AddPresentationPart();
                var ids = new SlideIdList();
                for (uint i = 0; i < 3; i++)
                {
                    var slide = part.AddNewPart<SlidePart>();
                    slide.Slide = new Slide(new CommonSlideData(new ShapeTree()));
                    ids.Append(new SlideId { Id = 256 + i, RelationshipId = part.GetIdOfPart(slide) });
                }
                // 16:9, 13.333 x 7.5 inches: 960 x 540 points, 1280 x 720 pixels at 96 dpi
                part.Presentation = new Presentation(ids, new SlideSize { Cx = 12192000, Cy = 6858000 });
            }

            var converter = new PresentationConverter(pptx);
            Assert.Equal(3, converter.count());
            converter.toTiff(2, tiff, 96);
            using (var image = Image.FromFile(tiff))
            {
                Assert.Equal(new Size(1280, 720), image.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Tiff, image.RawFormat);
            }
        }
    }
}
