/*
 * Sums required space for each drive, using an exact match on the drive string. Repeated
 * increments for the same drive add up in one entry, and a drive with no entry reads as 0.
 */
using System.Collections.Generic;
using System.Linq;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Engine
{
    public class SystemSpaceReq
    {
        private readonly List<DriveSpaceReq> _reqs;

        public SystemSpaceReq()
        {
            _reqs = new List<DriveSpaceReq>();
        }

        /// <summary>
        /// For a drive that was never incremented, FirstOrDefault over an empty sequence of longs
        /// returns 0.
        /// </summary>
        public long GetDriveReq(string drive)
        {
            var sizes = _reqs.Where(driveSpaceReq => driveSpaceReq.Drive == drive)
                .Select(driveSpaceReq => driveSpaceReq.Size);
            return sizes.FirstOrDefault();
        }

        /// <summary>
        /// Example: IncDrive("C:", 100) and then IncDrive("C:", 50) leave one entry of 150. The
        /// match is case-sensitive, so "c:" would get its own entry.
        /// </summary>
        public void IncDrive(string drive, long size)
        {
            var matches = _reqs.Where(driveSpaceReq => driveSpaceReq.Drive == drive);
            var req = matches.FirstOrDefault();
            if (req == null)
            {
                req = new DriveSpaceReq { Drive = drive, Size = size };
                _reqs.Add(req);
            }
            else
            {
                req.Size += size;
            }
        }

        /// <summary>
        /// The returned sequence is evaluated lazily, so it shows drives added after the call.
        /// </summary>
        public IEnumerable<string> GetDrives()
        {
            return _reqs.Select(driveSpaceReq => driveSpaceReq.Drive);
        }
    }
}
