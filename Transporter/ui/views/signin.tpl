<h1>Sign in</h1>
<form data-method="signIn">
<input name="email" type="email" placeholder="e-mail">
<button>Send code</button>
</form>
<form data-method="authorize">
<input name="code" placeholder="code">
<button>Sign in</button>
</form>
