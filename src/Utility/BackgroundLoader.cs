using DearImGuiInjection;
using DearImGuiInjection.Backends;

using ImGuiNET;

using PrincessStudioDefinition;

using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

using System.Numerics;

namespace PrincessStudio.Utility;

/// <summary>
/// Static state shared across frames; the view and size stay null until the dispatcher callback has
/// run.
/// </summary>
internal class BackgroundLoader
{
    internal static ShaderResourceView bgImageView;
    internal static bool isBgLoaded;
    internal static bool isBgRendered;
    internal static Vector2? bgImageSize;

    /// <summary>
    /// Loads the PrincessStudio.png image and draws it centered on the background
    /// of the main viewport, scaled to the viewport height
    /// </summary>
    public static void LoadBackgroundImage()
    {
        string imagePath = Path.Combine(DearImGuiInjection.DearImGuiInjection.AssetsFolderPath, "PrincessStudio.png");
        
        // Draws on the background list, which lasts one frame, so this runs every frame; it does
        // nothing while the file is absent.
        if (!File.Exists(imagePath)) return;

        // The D3D11 view is created on the Unity main thread, and isBgLoaded turns true only
        // inside that callback; callbacks queued by the frames before it ran make no other view.
        if (!isBgLoaded)
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                if (isBgLoaded) return;
                bgImageView = CreateResViewFromFile(ImGuiDX11Impl._device, imagePath);
                isBgLoaded = true;
            });

        // Draws only once both exist; bgImageSize is set before the view inside
        // CreateResViewFromFile.
        if (bgImageView is not null && bgImageSize.HasValue)
        {
            // Get the center of the viewport (excluding the main menubar)
            var viewportCenter = ImGui.GetMainViewport().GetWorkCenter();
            var viewportSize = ImGui.GetMainViewport().WorkSize;

            // Calculate the size of the image maintaining its aspect ratio
            float imageAspectRatio = bgImageSize.Value.X / bgImageSize.Value.Y;
            float imageHeight = viewportSize.Y;
            // Height fills the work area and width follows the ratio, e.g. a 1920x1080 image in a
            // 900-high area draws 1600x900.
            float imageWidth = imageHeight * imageAspectRatio;
            var displaySize = new Vector2(imageWidth, imageHeight);

            // Draw the image at the center of the viewport
            ImGui.GetBackgroundDrawList().AddImage(bgImageView.NativePointer, viewportCenter - displaySize / 2, viewportCenter + displaySize / 2);

            isBgRendered = true;
        }
    }

    static ShaderResourceView CreateResViewFromFile(SharpDX.Direct3D11.Device device, string filename)
    {
        using (var bitmap = LoadIcon(filename))
        {
            bgImageSize = new(bitmap.Width, bitmap.Height);

            Texture2D texture = CreateTex2DFromBitmap(device, bitmap);

            ShaderResourceViewDescription srvDesc = new()
            {
                Format = texture.Description.Format,
                Dimension = ShaderResourceViewDimension.Texture2D,
                Texture2D =
                {
                    MipLevels = texture.Description.MipLevels,
                    MostDetailedMip = 0
                }
            };

            return new ShaderResourceView(texture.Device, texture, srvDesc);
        }
    }

    static Image<Rgba32> LoadIcon(string filePath)
    {
        using (FileStream stream = File.OpenRead(filePath))
        {
            // The image is fully decoded before the stream closes, into one contiguous pixel
            // buffer, which ImageSharp would otherwise split past about 4 MiB.
            var configuration = Configuration.Default.Clone();
            configuration.PreferContiguousImageBuffers = true;
            return Image.Load<Rgba32>(configuration, stream);
        }
    }

    static Texture2D CreateTex2DFromBitmap(SharpDX.Direct3D11.Device device, Image<Rgba32> icon)
    {
        var texDesc = new Texture2DDescription()
        {
            Width = icon.Width,
            Height = icon.Height,
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Default,
            CpuAccessFlags = CpuAccessFlags.None,
            Format = Format.R8G8B8A8_UNorm,
            MipLevels = 1,
            OptionFlags = ResourceOptionFlags.None,
            SampleDescription =
            {
                Count = 1,
                Quality = 0
            }
        };

        var memoryGroup = icon.GetPixelMemoryGroup();
        // Only the first pixel buffer is uploaded, so it must hold all Width*Height pixels, as
        // LoadIcon's contiguous buffers do; row pitch is 4 bytes per Rgba32 pixel, e.g. 512 wide
        // gives 2048. The texture copies the pixels when it is made, so the pinned stream goes after.
        using var pixels = SharpDX.DataStream.Create(memoryGroup[0].ToArray(), true, true);
        var dataBox = new SharpDX.DataRectangle(pixels.DataPointer, icon.Width * 4);

        return new Texture2D(device, texDesc, new[] { dataBox });
    }
}
