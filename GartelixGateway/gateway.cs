/*
 * Plain field holders with no behaviour: one for a worker's process, port, readiness and counters,
 * one for a file's cached bytes, ETag, Last-Modified, type and timestamps.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;

namespace GartelixGateway
{
    class Worker
    {
        public int Id;
        public int Port;
        public Process Proc;
        /// <summary>
        /// Volatile, so each read sees the latest write made by any thread.
        /// </summary>
        public volatile bool Ready;
        public bool Busy;
        public int Gen;
        public long Requests;
        public int Restarts;
        /// <summary>
        /// Stays DateTime.MinValue until a start time is assigned.
        /// </summary>
        public DateTime LastStart = DateTime.MinValue;
    }

    class CachedFile
    {
        public byte[] Raw;
        public byte[] Gz;
        public string ETag;
        public string LastModified;
        public string Type;
        public DateTime Mtime;
        public long Length;
        public DateTime Checked;
    }
}
