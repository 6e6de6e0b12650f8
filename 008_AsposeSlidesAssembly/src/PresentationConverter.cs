using Aspose.Slides;
using System.Drawing;
using System.Drawing.Imaging;

namespace AsposeSlidesAssembly
{
    public class PresentationConverter
    {
        public Presentation doc;

        public PresentationConverter(string path)
        {
            doc = new Presentation(path);
        }
	public int count() {
		return doc.Slides.Count;
	}
        public void toTiff(int pgNum, string dest, int resolution)
        {
		// pgNum is one-based; subtracting one maps it to the zero-based slide index, so zero or a
		// number above count() is out of range.
		ISlide original=doc.Slides[pgNum-1];
		// A scale of 1 renders the slide's size in points, at 72 dpi; resolution (dpi) scales it.
		using (Bitmap bitm = (Bitmap) original.GetThumbnail(resolution/72f,resolution/72f))
		{
			bitm.Save(dest, ImageFormat.Tiff);
		}
	}
    }
}
