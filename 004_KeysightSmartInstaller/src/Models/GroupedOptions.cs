/*
 * Pairs a group name with a list of manifest options.
 */
using Keysight.SmartInstaller.Models.Manifest;
using System.Collections.Generic;

namespace Keysight.SmartInstaller.Models
{
    public class GroupedOptions
    {
        public string GroupName { get; set; }
        public List<Option> Options { get; set; }
    }
}
