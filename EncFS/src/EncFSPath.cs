/*
 * Holds an immutable absolute path as a string whose components are joined by '/', with the root
 * written as "/". Parse and Combine split their input on '/', drop empty pieces, and fold each
 * piece through Append, which checks it and resolves "." and "..". Two shared instances exist:
 * Root, and External, whose path is empty. Equality and hashing ignore case, and == defers to
 * Equals, which the Root checks in other members rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EncFS {
  public sealed class EncFSPath {
    public static EncFSPath Root { get; private set; }
    public static EncFSPath External { get; private set; }

    /// <summary>
    /// Both shared instances are built once here, before any member that compares against Root can
    /// run.
    /// </summary>
    static EncFSPath() {
      Root = new EncFSPath("/");
      External = new EncFSPath(string.Empty);
    }

    private readonly string _path;

    /// <summary>
    /// No checking is done here, so only already-valid strings may be passed in.
    /// </summary>
    private EncFSPath(string validPath) {
      _path = validPath;
    }

    public enum AbsoluteSubpathHandling {
      UseAbsoluteAsIs,
      UseAsRelative,
      ThrowException
    }

    /// <summary>
    /// Null, empty or any '/' always fails; "." and ".." pass only with allowWalkBack, and a
    /// backslash only with allowBackslash.
    /// </summary>
    public static bool IsValidComponent(string pathComponent, bool allowBackslash, bool allowWalkBack) {
      if (string.IsNullOrEmpty(pathComponent)) {
        return false;
      }
      if (pathComponent.IndexOf('/') != -1) {
        return false;
      }
      if (!allowWalkBack && (pathComponent.Equals(".", StringComparison.OrdinalIgnoreCase) || pathComponent.Equals("..", StringComparison.OrdinalIgnoreCase))) {
        return false;
      }
      if (!allowBackslash && pathComponent.IndexOf('\\') != -1) {
        return false;
      }
      return true;
    }

    public EncFSPath Append(string pathComponent) {
      return Append(pathComponent, false, false);
    }

    public EncFSPath Append(string pathComponent, bool allowBackslash, bool allowWalkBack) {
      if (!IsValidComponent(pathComponent, allowBackslash, allowWalkBack)) {
        throw new IOException("Invalid path component '" + (pathComponent ?? "(null)") + "'");
      }
      if (pathComponent.Equals(".", StringComparison.OrdinalIgnoreCase)) {
        return this;
      }
      if (pathComponent.Equals("..", StringComparison.OrdinalIgnoreCase)) {
        if (this == Root) {
          throw new IOException("Root does not have a parent path");
        }
        // The parent is found by cutting at the last '/': "/a/b" gives "/a", while "/a" has that
        // '/' at index 0 and so gives Root.
        return _path.LastIndexOf('/') == 0 ? Root : new EncFSPath(_path.Substring(0, _path.LastIndexOf('/')));
      }
      // Root already ends in '/', so no separator is added: Root plus "a" is "/a", then plus "b"
      // is "/a/b".
      return (this == Root) ? new EncFSPath(_path + pathComponent) : new EncFSPath(_path + "/" + pathComponent);
    }

    [Annotations.UsedImplicitly]
    public EncFSPath Combine(string subPath, AbsoluteSubpathHandling absoluteSubpathHandling) {
      return Combine(subPath, absoluteSubpathHandling, false, false);
    }

    /// <summary>
    /// An empty subPath returns this path. UseAbsoluteAsIs parses a leading-'/' subPath from Root
    /// and ignores this path, while UseAsRelative strips the slashes. Empty pieces are dropped, so
    /// "/x" combined with "a//b" gives "/x/a/b".
    /// </summary>
    public EncFSPath Combine(string subPath, AbsoluteSubpathHandling absoluteSubpathHandling, bool allowBackslash, bool allowWalkBack) {
      if (string.IsNullOrEmpty(subPath)) {
        return this;
      }
      if (subPath.IndexOf('/') == 0) {
        switch (absoluteSubpathHandling) {
          case AbsoluteSubpathHandling.UseAbsoluteAsIs:
            return Parse(subPath, allowBackslash, allowWalkBack);
          case AbsoluteSubpathHandling.UseAsRelative:
            subPath = subPath.TrimStart('/');
            break;
          case AbsoluteSubpathHandling.ThrowException:
            throw new IOException("The path '" + subPath + "' is absolute");
          default:
            throw new Exception("AbsoluteSubpathHandling");
        }
      }
      return subPath.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries).Aggregate(this, (current, component) => current.Append(component, allowBackslash, allowWalkBack));
    }

    public static EncFSPath Parse(string possiblePath) {
      return Parse(possiblePath, false, false);
    }

    /// <summary>
    /// With allowWalkBack, "/a/./b/.." folds to "/a"; without it the "." throws. "//a" gives "/a".
    /// </summary>
    public static EncFSPath Parse(string possiblePath, bool allowBackslash, bool allowWalkBack) {
      if (string.IsNullOrEmpty(possiblePath)) {
        throw new IOException("The path cannot be null or empty");
      }
      if (!possiblePath.StartsWith("/", StringComparison.OrdinalIgnoreCase)) {
        throw new IOException("The path must begin with '/'");
      }
      return possiblePath.Substring(1).Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries).Aggregate(Root, (current, component) => current.Append(component, allowBackslash, allowWalkBack));
    }

    public IEnumerable<string> Components {
      // The leading '/' would yield an empty first piece, which RemoveEmptyEntries drops.
      get { return (this == Root) ? new string[] {} : _path.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries); }
    }

    public EncFSPath ParentPath {
      // Walk-back is switched on because ".." is passed deliberately to reach the parent.
      get { return this == Root ? null : Append("..", false, true); }
    }

    public bool IsRoot {
      // The empty-path test runs first, so External returns false without computing ParentPath;
      // ParentPath is null only for Root.
      get { return (_path != string.Empty) && (ParentPath == null); }
    }

    public string LastComponent {
      get {
        if (this == Root) {
          throw new IOException("Root does not have components");
        }
        return _path.Substring(_path.LastIndexOf('/') + 1);
      }
    }

    public override string ToString() {
      return _path;
    }

    public override bool Equals(Object obj) {
      if (obj == null) {
        return false;
      }
      var p = obj as EncFSPath;
      return (p != null) && (p._path.Equals(_path, StringComparison.OrdinalIgnoreCase));
    }

    public override int GetHashCode() {
      return StringComparer.OrdinalIgnoreCase.GetHashCode(_path);
    }

    /// <summary>
    /// Casting to object keeps the null checks from re-entering this operator; ReferenceEquals
    /// already covers both being null.
    /// </summary>
    public static bool operator ==(EncFSPath a, EncFSPath b) {
      if (ReferenceEquals(a, b)) {
        return true;
      }
      if (((object) a == null) || ((object) b == null)) {
        return false;
      }
      return a.Equals(b);
    }

    public static bool operator !=(EncFSPath a, EncFSPath b) {
      return !(a == b);
    }
  }
}
