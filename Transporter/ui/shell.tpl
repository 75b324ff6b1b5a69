<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<title>Transporter</title>
{style("app.css")}
</head>
<body data-x="{window.x}" data-y="{window.y}" data-width="{window.width}" data-height="{window.height}">
<nav>
<a href="/repositories">Repositories</a>
<a href="/signin">Sign in</a>
<span id="status"></span>
</nav>
<main id="content">{> "content"}</main>
<script>
var bridge = { 
  post: function (method, args) { 
    window.webkit.messageHandlers.bridge.postMessage({ method: method, arguments: args || { } });
  },
  receive: function (message) { 
    if (message.selectedDirectory) { 
      document.getElementsByName("workingDirectory")[0].value = message.selectedDirectory;
    }
    document.getElementById("status").textContent = JSON.stringify(message);
  }
};
function renderPartial(html) { 
  document.getElementById("content").innerHTML = html;
}
function debug(message) { 
  console.log(message);
}
window.addEventListener("load", function () { 
  bridge.post("changeStatus", { status: "ready" });
});
</script>
{script("app.js")}
</body>
</html>
