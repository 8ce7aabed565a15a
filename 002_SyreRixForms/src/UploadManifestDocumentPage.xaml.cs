/*
 * Lets a user attach a photo to a manifest as an uploaded document. Callers set the manifest with
 * SetManifest and then call SetLink, which fetches the upload view model, binds the document type
 * picker and reveals the form. LoadQuery and UploadImage both read the manifest's name, so
 * SetManifest has to come first. Capturing or picking a photo stores it, records its size on the
 * view model and shows a preview. The Send toolbar item checks that a type and a file are chosen,
 * posts them as multipart form data to the UploadDocument command and returns to the root page.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Serilog;
using SharedKernel.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace SyreRix.Forms
{
    public partial class UploadManifestDocumentPage : ContentPage
    {
        /// <summary>
        /// Link the upload view model is fetched from, set by SetLink.
        /// </summary>
        SitemapLink _link;
        /// <summary>
        /// Photo last captured or picked; it stays null until one is chosen, and while null,
        /// sending stops at validation.
        /// </summary>
        MediaFile _file;
        /// <summary>
        /// Fetched view model holding the document types, commands and document data. HandleFile
        /// writes the file size into it, so it must be loaded before a photo is chosen.
        /// </summary>
        UploadDocumentService.Response.ViewModel _documentResponse;
        /// <summary>
        /// Manifest whose name is sent as the manifest number, set through SetManifest.
        /// </summary>
        IDNameViewModel _manifest;

        public UploadManifestDocumentPage()
        {
            InitializeComponent();

            Title = "Upload Document";
            // The toolbar and button handlers start async work without awaiting it and pass any
            // errors to an ErrorHandler.
            ToolbarItems.Add(new ToolbarItem("Send", null, () => { UploadImage().FireAndForgetSafeAsync(new ErrorHandler()); }));

            CaptureImageButton.Clicked += (object sender, EventArgs args) => { CaptureImageHandler(sender, args).FireAndForgetSafeAsync(new ErrorHandler()); };
            ChooseFileButton.Clicked += (object sender, EventArgs args) => { ChooseImageHandler(sender, args).FireAndForgetSafeAsync(new ErrorHandler()); };

            // Choosing a type clears the error label that UploadImage shows when no type was
            // chosen.
            DocumentType.SelectedIndexChanged += (object sender, EventArgs e) => { DocumentTypeError.IsVisible = false; };
        }

        public void SetManifest(IDNameViewModel manifest)
        {
            _manifest = manifest;
        }

        public void SetLink(SitemapLink link)
        {
            _link = link;
            // Setting the link starts loading the page data, and the form stays hidden behind the
            // activity indicator until LoadQuery completes.
            LoadQuery().FireAndForgetSafeAsync(new ErrorHandler());
        }

        /// <summary>
        /// Fetches the view model and, when a manifest is set, overwrites its order's manifest
        /// number with the manifest name parsed as an integer. A name such as "1042" gives 1042,
        /// while a non-numeric name makes int.Parse throw.
        /// </summary>
        async Task LoadQuery()
        {
            _documentResponse = await UploadDocumentService.Fetch(_link);
            if (_manifest != null)
            {
                _documentResponse.Order.ManifestNumber = int.Parse(_manifest.Name);
            }

            // Binding and visibility changes are posted to the UI thread, whichever thread the
            // await resumed on.
            Device.BeginInvokeOnMainThread(() =>
            {
                BindingContext = _documentResponse;

                // The picker lists the view model's DocumentTypes and shows each item's Name.
                // UploadImage later reads the selection back as an IDNameViewModel.
                DocumentType.SetBinding(Picker.ItemsSourceProperty, "DocumentTypes");
                DocumentType.ItemDisplayBinding = new Binding("Name");

                ActivityIndicator.IsRunning = false;
                ActivityLayout.IsVisible = false;
                MainView.IsVisible = true;
            });
        }
        /// <summary>
        /// Checks the document type first and stops if it is missing, then checks the file. Each
        /// check also hides its error label once it is satisfied.
        /// </summary>
        async Task UploadImage()
        {
            if (DocumentType.SelectedItem == null)
            {
                Device.BeginInvokeOnMainThread(() => { DocumentTypeError.IsVisible = true; });

                return;
            }
            else
            {
                Device.BeginInvokeOnMainThread(() => { DocumentTypeError.IsVisible = false; });
            }

            if (_file == null)
            {
                Device.BeginInvokeOnMainThread(() => { FileError.IsVisible = true; });

                return;
            }
            else
            {
                Device.BeginInvokeOnMainThread(() => { FileError.IsVisible = false; });
            }

            // A running indicator means an upload is already under way, so a repeated Send does
            // nothing.
            if (ActivityIndicator.IsRunning)
                return;

            Device.BeginInvokeOnMainThread(() =>
            {
                ActivityIndicator.IsRunning = true;
                ActivityLayout.IsVisible = true;
                UploadingIndicator.IsVisible = true;
            });

            // Single throws unless the view model carries exactly one UploadDocument command.
            var uploadCommand = _documentResponse.Commands.Single(x => x.Rel == "UploadDocument");

            // The photo stream is labelled as JPEG whether it was captured or picked.
            HttpContent fileStreamContent = new StreamContent(_file.GetStream());
            fileStreamContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");

            var paperworkType = ((IDNameViewModel)DocumentType.SelectedItem).ID;
            HttpContent paperworkTypeContent = new StringContent(paperworkType.ToString());
            HttpContent commentContent = new StringContent(DocumentComment.Text ?? "");
            HttpContent showOnInvoiceContent = new StringContent("false");
            // The manifest must be set here, because its name is sent as the ManifestNumber field.
            HttpContent manifestNumberContent = new StringContent(_manifest.Name);

            var httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();

            // The boundary is the current UTC tick count in hex. Disposing the form also disposes
            // the parts added to it.
            using (var formData = new MultipartFormDataContent($"{DateTime.UtcNow.Ticks:x}"))
            {
                // The file part carries the photo's own file name, and ShowOnInvoice and
                // ImageSource are sent with fixed values.
                formData.Add(fileStreamContent, "Images", Path.GetFileName(_file.Path));
                formData.Add(manifestNumberContent, "ManifestNumber");
                formData.Add(paperworkTypeContent, "PaperworkType");
                formData.Add(new StringContent("2451"), "ImageSource");
                formData.Add(showOnInvoiceContent, "ShowOnInvoice");
                formData.Add(commentContent, "Comment");

                try
                {
                    // A five-minute span is passed to CreateCancellationToken. The callback given
                    // here stops the indicators and pops to the root page on the UI thread.
                    await httpClient.CommandHttpContent<View>(null, uploadCommand, formData, httpClient.CreateCancellationToken(TimeSpan.FromMinutes(5)),
                        async () =>
                        {
                            await Device.InvokeOnMainThreadAsync(async () =>
                            {
                                ActivityIndicator.IsRunning = false;
                                ActivityLayout.IsVisible = false;
                                UploadingIndicator.IsVisible= false;
                                await Navigation.PopToRootAsync();
                            });
                        }, null);
                }
                catch (Exception ex)
                {
                    // The spinner stops after an error, so the user can send again from this page.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ActivityIndicator.IsRunning = false;
                        ActivityLayout.IsVisible = false;
                        UploadingIndicator.IsVisible = false;
                    });
                    // After the indicators are queued to hide, the exception is passed to
                    // DisplayUIError.
                    UnhandledExceptionHandler.DisplayUIError(ex);
                }
            }
        }
        /// <summary>
        /// Takes a camera photo once both camera and storage permissions are granted. If either is
        /// missing, it requests them together and gives up with a console message if either is
        /// still refused.
        /// </summary>
        async Task CaptureImageHandler(object sender, EventArgs e)
        {
            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                Console.WriteLine("No Camera - :( No camera available.");
                return;
            }

            var cameraStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            var storageStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);

            if (cameraStatus != PermissionStatus.Granted || storageStatus != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Camera, Permission.Storage });

                cameraStatus = results[Permission.Camera];
                storageStatus = results[Permission.Storage];
            }

            if (cameraStatus != PermissionStatus.Granted || storageStatus != PermissionStatus.Granted)
            {
                Console.WriteLine("No Permissions - :( Camera permissions have not been granted.");
                return;
            }

            // Capture names use the UTC time down to the tick, without the colons that file names
            // may not hold, so each photo gets a distinct file name.
            var now = DateTime.UtcNow;

            // The photo is stored in the CircleMobile directory under the timestamped name, and a
            // null result is ignored by HandleFile.
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                Directory = "CircleMobile",
                Name = $"Capture_{now:yyyyMMdd'T'HHmmssfffffff}.jpg"
            });

            HandleFile(file);
        }

        /// <summary>
        /// Uses the same camera and storage permission steps as CaptureImageHandler, then lets the
        /// user pick an existing photo.
        /// </summary>
        async Task ChooseImageHandler(object sender, EventArgs e)
        {
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                Console.WriteLine("Photos Not Supported - :( Permission not granted to photos.");
                return;
            }

            var cameraStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            var storageStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);

            if (cameraStatus != PermissionStatus.Granted || storageStatus != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Camera, Permission.Storage });

                cameraStatus = results[Permission.Camera];
                storageStatus = results[Permission.Storage];
            }

            if (cameraStatus != PermissionStatus.Granted || storageStatus != PermissionStatus.Granted)
            {
                Console.WriteLine("No Permissions - :( Camera permissions have not been granted.");
                return;
            }

            // Picked photos are requested at compression quality 92.
            var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
            {
                CompressionQuality = 92
            });

            HandleFile(file);
        }

        /// <summary>
        /// Stores the chosen photo, records its byte length as the document's original size and
        /// previews it. A null file keeps any earlier choice.
        /// </summary>
        void HandleFile(MediaFile file)
        {
            if (file == null)
                return;

            _file = file;

            var fileInfo = new FileInfo(file.Path);
            _documentResponse.Document.OriginalFileSize = fileInfo.Length;

            Device.BeginInvokeOnMainThread(
                () =>
                {
                    // The preview uses a stream factory, so each load opens its own stream from
                    // the file.
                    ImagePreview.Source = ImageSource.FromStream(() =>
                    {
                        return file.GetStream();
                    });
                });            
        }
    }
}
