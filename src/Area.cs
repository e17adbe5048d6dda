/*
 * Holds a rectangle with an id, a URL and an active flag.
 */
using System.Drawing;

namespace EldeZo
{
    class Area
    {
        public RectangleF R; public string Id, Url; public bool Ativa;
    }
}
