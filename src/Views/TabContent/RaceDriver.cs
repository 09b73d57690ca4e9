using EvsaZo.Services;
using System;

namespace EvsaZo.Views.TabContent
{
    public class RaceDriver
    {
        public string Name { get; set; } = string.Empty;
        public int UserId { get; set; }
        public bool IsConnected { get; set; }
    }
}
