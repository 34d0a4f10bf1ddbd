/*
 * Declares a void delegate type whose handlers take a sender object and EventArgs.
 */
using System;

namespace CNews.Control
{
    public delegate void ImageDownloadHandler(object sender, EventArgs e);
}
