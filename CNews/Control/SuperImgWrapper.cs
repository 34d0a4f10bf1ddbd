/*
 * Loads SuperImage instances one at a time through a static queue shared by every caller, and
 * falls back to manual loading as memory use grows. AddImage subscribes to an image's events and
 * either starts it or appends it to ImgStackToLoad behind curImgInLoading. Each opened or failed
 * event clears the current slot and starts the next queued image. Opened images are recorded in
 * StackWithImagesLoaded, from which memory checks switch the oldest back to manual load.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using WelriTia.Utility;
using Microsoft.Phone.Info;

namespace CNews.Control
{
	public class NewImageWrapper2
	{
		private static object LockObject = new object();
		private static SuperImage curImgInLoading;
		/// <summary>
		/// Used first-in first-out despite its name, since LoadNextImage takes index 0; created on
		/// the first image that must wait.
		/// </summary>
		private static List<SuperImage> ImgStackToLoad;
		private static List<SuperImage> StackWithImagesLoaded = new List<SuperImage>();
		/// <summary>
		/// Set once memory reaches the limit in the opened handler; while true, finished loads
		/// start no queued image. AddImage resets it to false, so every new image is still started
		/// or queued automatically.
		/// </summary>
		private static bool ManualLoadImage = false;

		public static void ClearStacks()
		{
			try
			{
				lock (LockObject)
				{
					curImgInLoading = null;

					if (ImgStackToLoad != null)
					{
						ImgStackToLoad.Clear();
					}
					if (StackWithImagesLoaded != null)
					{
						StackWithImagesLoaded.Clear();
					}

					curImgInLoading = null;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}

		public static SuperImage AddImage(string imgUrl, string imgUrl2,  string refererUrl, bool defaultLoadUrl1)
		{
			SuperImage superImg = null;
			try
			{
				ManualLoadImage = false;
                superImg = new SuperImage(imgUrl, imgUrl2, refererUrl, ManualLoadImage, defaultLoadUrl1);
				superImg.ImageOpenedEvent += new ImageDownloadHandler(superImg_ImageOpenedEvent);
				superImg.ImageFailedEvent += new ImageDownloadHandler(superImg_ImageFailedEvent);
				superImg.ManualLoadingEvent += new ImageDownloadHandler(superImg_ManualLoadingEvent);

				if (ManualLoadImage == false)
				{
					lock (LockObject)
					{
						if (curImgInLoading == null)
						{
							curImgInLoading = superImg;
							superImg.LoadImage(false);
						}
						else
						{
							if (ImgStackToLoad == null)
							{
								ImgStackToLoad = new List<SuperImage>(10);
							}

							ImgStackToLoad.Add(superImg);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}

			return superImg;
		}

		private static void superImg_ManualLoadingEvent(object sender, EventArgs e)
		{
			try
			{
				SuperImage superImg = sender as SuperImage;
				if (superImg == null) return;

				// The value is in bytes; above 90 MB (94,371,840 bytes) with any loaded image
				// recorded, the oldest one is switched to manual load and removed from the list.
				long mem = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");

				if (mem > 90 * 1024 * 1024 && StackWithImagesLoaded.Count > 0)
				{
					SuperImage firstImg = StackWithImagesLoaded[0];
					firstImg.SwitchToManualLoad();

					StackWithImagesLoaded.RemoveAt(0);
				}

				// Each handler detaches itself after firing; delegates to the same static method
				// compare equal, so -= finds the subscription.
				superImg.ManualLoadingEvent -= new ImageDownloadHandler(superImg_ManualLoadingEvent);
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}

		private static void superImg_ImageFailedEvent(object sender, EventArgs e)
		{
			try
			{
				SuperImage superImg = sender as SuperImage;
				if (superImg == null) return;

				curImgInLoading = null;
				if (ManualLoadImage == false)
				{
					LoadNextImage();
				}
				superImg.ImageFailedEvent -= new ImageDownloadHandler(superImg_ImageFailedEvent);

			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}

		private static void superImg_ImageOpenedEvent(object sender, EventArgs e)
		{
			try
			{
				SuperImage superImg = sender as SuperImage;
				if (superImg == null) return;
                StackWithImagesLoaded.Add(superImg);
                long mem = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");

                Logger.Log("Native image, Memory = " + mem);

				// 85 MB is 89,128,960 bytes; reaching it stops the automatic chain and sends every
				// queued image to manual load.
				if (mem >= 85 * 1024 * 1024 && ManualLoadImage == false)
				{
					ManualLoadImage = true;

					SwitchToManualLoadForImagesInStack();
				}
				curImgInLoading = null;
				if (ManualLoadImage == false)
				{
					LoadNextImage();
				}

				superImg.ImageOpenedEvent -= new ImageDownloadHandler(superImg_ImageOpenedEvent);
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}

        private static void SwitchToManualLoadForImagesInStack()
        {
            try
            {
                lock (LockObject)
                {
                    foreach (SuperImage superImg in ImgStackToLoad)
                    {
                        superImg.SwitchToManualLoad();
                    }

                    ImgStackToLoad.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

		private static void LoadNextImage()
		{
			try
			{
				SuperImage superImg;
				lock (LockObject)
				{
					curImgInLoading = null;

					if (ImgStackToLoad != null && ImgStackToLoad.Count > 0)
					{
						superImg = ImgStackToLoad[0];

						superImg.LoadImage(false);
						curImgInLoading = superImg;
						ImgStackToLoad.Remove(superImg);
					}
				}

			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}
	}
}
