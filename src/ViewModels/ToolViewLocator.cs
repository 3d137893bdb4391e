/*
 * Maps a tool's Id to a view name: five known ids each get their own name, any other id gives
 * "NotImplemented", and a null tool gives null.
 */
using System;
using JaldeVik.Models;

namespace JaldeVik.ViewModels
{
    public class ToolViewLocator
    {
        public static string? GetViewName(Tool tool)
        {
            if (tool == null) return null;
            
            return tool.Id switch
            {
                "youtube" => "YouTubeDownloader",
                "socialmedia" => "SocialMedia",
                "converter" => "Converter",
                "subtitle" => "Subtitle",
                "saved" => "SavedVideos",
                _ => "NotImplemented"
            };
        }
    }
}
