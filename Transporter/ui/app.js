// Posts a form's fields to the bridge method named by the pressed button's or the form's data-method.
document.addEventListener("submit", function (e) {
  e.preventDefault();
  var form = e.target, args = {};
  var method = (e.submitter && e.submitter.getAttribute("data-method")) || form.getAttribute("data-method");
  for (var i = 0; i < form.elements.length; i++) {
    if (form.elements[i].name) args[form.elements[i].name] = form.elements[i].value;
  }
  bridge.post(method, args);
});
// A plain button (type="button") posts its data-method with no arguments.
document.addEventListener("click", function (e) {
  var method = e.target.getAttribute("data-method");
  if (method && e.target.type == "button") bridge.post(method, {});
});
