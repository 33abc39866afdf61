/*
 * Decodes an image file into a downscaled BGRA bitmap and reports its upright full-size dimensions
 * and EXIF orientation. Read checks the file size and pixel count, lets SkiaSharp decode at a
 * supported reduced scale, and then resizes to the exact target. DecodedPhoto owns the bitmap and
 * disposes it.
 */
using System;
using System.IO;
using SkiaSharp;

namespace RaldaTix.Imaging
{
    public sealed class DecodedPhoto:IDisposable
    {
        public readonly SKBitmap Bitmap; public readonly int Width,Height; public readonly SKEncodedOrigin Origin;
        internal DecodedPhoto(SKBitmap bitmap,int width,int height,SKEncodedOrigin origin){Bitmap=bitmap;Width=width;Height=height;Origin=origin;}
        public void Dispose(){Bitmap.Dispose();}
    }
    public static class ImageDecoder
    {
        public const long MaxPixels=40000000L; public const int PreviewSide=384;
        public static DecodedPhoto Read(string path,int maxSide)
        {
            // The 20 MiB file limit is checked before the file is opened.
            if(new FileInfo(path).Length>20971520L)throw new InvalidDataException("Fotoğraf 20 MB sınırını aşıyor.");
            using (var stream=File.OpenRead(path))
            using (var codec=SKCodec.Create(stream))
            {
                if(codec==null)throw new InvalidDataException("Dosya desteklenen bir fotoğraf değil veya kaynak site görsel yerine web sayfası gönderdi. JPEG, PNG veya WebP kaynağı seçin.");
                var info=codec.Info;
                if(info.Width<=0||info.Height<=0||(long)info.Width*info.Height>MaxPixels) throw new InvalidDataException("Fotoğraf 40 megapiksel sınırını aşıyor.");
                // Shrinks so the long side is at most maxSide, never enlarging; a maxSide below 1
                // counts as 1. Example: 6000×4000 with maxSide 384 gives 0.064, which is 384×256.
                float scale=Math.Min(1,(float)Math.Max(1,maxSide)/Math.Max(info.Width,info.Height));
                // The codec may support only some scales, so the result can come out larger than
                // requested; the resize below corrects that.
                SKSizeI scaled=codec.GetScaledDimensions(scale);
                var bitmap=new SKBitmap(new SKImageInfo(scaled.Width,scaled.Height,SKColorType.Bgra8888, SKAlphaType.Premul));
                try
                {
                    if(codec.GetPixels(bitmap.Info,bitmap.GetPixels())!=SKCodecResult.Success) throw new InvalidDataException("Fotoğraf eksik veya bozuk; aynı görseli yeniden alın ya da başka bir kaynak seçin.");
                    int width=Math.Max(1,(int)Math.Round(info.Width*scale)),height=Math.Max(1,(int)Math.Round(info.Height*scale));
                    if(bitmap.Width!=width||bitmap.Height!=height)
                    {
                        var resized=bitmap.Resize(new SKImageInfo(width,height,SKColorType.Bgra8888,SKAlphaType.Premul),new SKSamplingOptions(SKFilterMode.Linear,SKMipmapMode.Linear));
                        if(resized==null)throw new OutOfMemoryException();
                        bitmap.Dispose();bitmap=resized;
                    }
                    // EXIF orientations 5–8 swap the axes, so Width and Height describe the
                    // upright full-size image while Bitmap keeps its encoded orientation.
                    bool rot=(int)codec.EncodedOrigin>=5;
                    return new DecodedPhoto(bitmap,rot?info.Height:info.Width,rot?info.Width:info.Height,codec.EncodedOrigin);
                }
                catch{bitmap.Dispose();throw;}
            }
        }
    }
}
