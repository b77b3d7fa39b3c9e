/*
 * Plain data holders: network is one sample row written to the NetWork table, and chartData is one
 * point returned by Access queries, with its time kept as text.
 */
using System;

namespace NetService
{
    public class network
    {
        public network() { }
        public double up { get; set; }
        public double down { get; set; }
        public double total_up { get; set; }
        public double total_down { get; set; }
        public DateTime addtime { get; set; }
    }

    public class chartData { 
        public double up { get; set; }
        public double down { get; set; }
        public string uptime { get; set; }
        public string downtime { get; set; }
    }
}
