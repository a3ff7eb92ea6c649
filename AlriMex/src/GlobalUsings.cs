global using System.Windows.Forms;
global using System.Drawing;
global using System.Net.Http;
